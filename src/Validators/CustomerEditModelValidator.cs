/*
 * Validates customer edit input: the id must be greater than zero and the name and account number
 * must be non-blank, with each failing rule adding its own message.
 */
using FluentValidation;
using Braritor.DownloadPortal.ViewModels;

namespace Braritor.DownloadPortal.Web.Validators
{
    public class CustomerEditModelValidator : AbstractValidator<CustomerEditModel>
    {
        public CustomerEditModelValidator()
        {
            RuleFor(c => c.Id).GreaterThan(0).WithMessage("Customer id must be greater than 0.");
            RuleFor(c => c.Name).NotEmpty().WithMessage("Company name can not be empty.");
            RuleFor(c => c.AccountNumber).NotEmpty().WithMessage("Customer account number can not be empty.");
        }
    }
}
