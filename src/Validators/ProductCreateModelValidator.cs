/*
 * Rejects a new product whose ship code is null, empty or whitespace; no other product field is
 * validated.
 */
using FluentValidation;
using Braritor.DownloadPortal.ViewModels;

namespace Braritor.DownloadPortal.Web.Validators
{
    public class ProductCreateModelValidator : AbstractValidator<ProductCreateModel>
    {
        public ProductCreateModelValidator()
        {
            RuleFor(c => c.Code).NotEmpty().WithMessage("Product ship code can not be empty.");
        }
    }
}
