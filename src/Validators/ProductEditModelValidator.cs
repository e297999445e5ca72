/*
 * Validates an edited product by requiring an id above zero and a non-blank ship code, matching
 * the creation rule for the code.
 */
using FluentValidation;
using Braritor.DownloadPortal.ViewModels;

namespace Braritor.DownloadPortal.Web.Validators
{
    public class ProductEditModelValidator : AbstractValidator<ProductEditModel>
    {
        public ProductEditModelValidator()
        {
            RuleFor(p => p.Id).GreaterThan(0).WithMessage("Product id must be greater than 0.");
            RuleFor(p => p.Code).NotEmpty().WithMessage("Product ship code can not be empty.");
        }
    }
}
