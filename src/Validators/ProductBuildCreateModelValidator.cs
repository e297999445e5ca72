/*
 * Requires a new product build's download link to be non-blank; its format is not checked.
 */
using FluentValidation;
using Braritor.DownloadPortal.ViewModels;

namespace Braritor.DownloadPortal.Web.Validators
{
    public class ProductBuildCreateModelValidator : AbstractValidator<ProductBuildCreateModel>
    {
        public ProductBuildCreateModelValidator()
        {
            RuleFor(b => b.DownloadLink).NotEmpty().WithMessage("Product build download link can not be empty.");
        }
    }
}
