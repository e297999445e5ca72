/*
 * Checks that a new download history record refers to a customer, product, build and subscription
 * by ids above zero; each rule is checked on its own, so several messages can be reported
 * together.
 */
using FluentValidation;
using Braritor.DownloadPortal.ViewModels;

namespace Braritor.DownloadPortal.Web.Validators
{
    public class DownloadHistoryCreateModelValidator : AbstractValidator<DownloadHistoryCreateModel>
    {
        public DownloadHistoryCreateModelValidator()
        {
            RuleFor(dh => dh.CustomerId).GreaterThan(0).WithMessage("Customer id must be greater than 0.");
            RuleFor(dh => dh.ProductId).GreaterThan(0).WithMessage("Product id must be greater than 0.");
            RuleFor(dh => dh.ProductBuildId).GreaterThan(0).WithMessage("Product build id must be greater than 0.");
            RuleFor(dh => dh.SubscriptionId).GreaterThan(0).WithMessage("Customer subscription id must be greater than 0.");
        }
    }
}
