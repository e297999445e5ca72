/*
 * Holds the input for a new customer. Trim removes surrounding whitespace from Name and
 * AccountNumber and leaves null values null.
 */
namespace Braritor.DownloadPortal.ViewModels
{
    public class CustomerCreateModel
    {
        public string? Name { get; set; }
        public string? AccountNumber { get; set; }
        public bool IsActive { get; set; }
        public bool IsDeleted { get; set; }

        public void Trim()
        {
            Name = Name?.Trim();
            AccountNumber = AccountNumber?.Trim();
        }
    }
}
