/*
 * Rejects customer creation input whose company name or account number is null, empty or
 * whitespace, attaching a readable message to each failing field.
 */
using FluentValidation;
using Braritor.DownloadPortal.ViewModels;

namespace Braritor.DownloadPortal.Web.Validators
{
    public class CustomerCreateModelValidator : AbstractValidator<CustomerCreateModel>
    {
        public CustomerCreateModelValidator()
        {
            RuleFor(c => c.Name).NotEmpty().WithMessage("Company name can not be empty.");
            RuleFor(c => c.AccountNumber).NotEmpty().WithMessage("Customer account number can not be empty.");
        }
    }
}
