/*
 * Declares lookups of application users by user name or by id, and a delete of users by account
 * number.
 */
using Braritor.DownloadPortal.Domain.Identity;

namespace Braritor.DownloadPortal.Infrastructure.Services.Interfaces
{
    public interface IAccountManager
    {
        Task<ApplicationUser?> GetUserByUserNameAsync(string userName);
        Task<ApplicationUser?> GetUserByIdAsync(string userId);
        Task<(bool, int, string[])> DeleteUsersByAccountNumberAsync(string accountNumber);
    }
}
