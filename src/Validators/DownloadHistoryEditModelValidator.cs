/*
 * Applies the same above-zero id checks as creation to an edited download history record, and also
 * requires the record's own id to be greater than zero.
 */
using FluentValidation;
using Braritor.DownloadPortal.ViewModels;

namespace Braritor.DownloadPortal.Web.Validators
{
    public class DownloadHistoryEditModelValidator : AbstractValidator<DownloadHistoryEditModel>
    {
        public DownloadHistoryEditModelValidator()
        {
            // An id of 0 fails this rule, as does any negative value.
            RuleFor(dh => dh.Id).GreaterThan(0).WithMessage("Download history id must be greater than 0.");
            RuleFor(dh => dh.CustomerId).GreaterThan(0).WithMessage("Customer id must be greater than 0.");
            RuleFor(dh => dh.ProductId).GreaterThan(0).WithMessage("Product id must be greater than 0.");
            RuleFor(dh => dh.ProductBuildId).GreaterThan(0).WithMessage("Product build id must be greater than 0.");
            RuleFor(dh => dh.SubscriptionId).GreaterThan(0).WithMessage("Customer subscription id must be greater than 0.");
        }
    }
}
