/*
 * Validates an edited product build: the id must be greater than zero and the download link
 * non-blank, the same link rule used for creation.
 */
using FluentValidation;
using Braritor.DownloadPortal.ViewModels;

namespace Braritor.DownloadPortal.Web.Validators
{
    public class ProductBuildEditModelValidator : AbstractValidator<ProductBuildEditModel>
    {
        public ProductBuildEditModelValidator()
        {
            RuleFor(b => b.Id).GreaterThan(0).WithMessage("Product build id must be greater than 0.");
            RuleFor(b => b.DownloadLink).NotEmpty().WithMessage("Product build download link can not be empty.");
        }
    }
}
