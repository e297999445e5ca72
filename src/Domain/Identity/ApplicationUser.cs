using Microsoft.AspNetCore.Identity;

namespace Braritor.DownloadPortal.Domain.Identity
{
    public class ApplicationUser : IdentityUser
    {
        /// <summary>
        /// The account number of the customer the user belongs to; empty for staff.
        /// </summary>
        public string? AccountNumber { get; set; }
    }
}
