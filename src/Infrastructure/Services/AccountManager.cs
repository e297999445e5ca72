/*
 * Looks up users through the Identity UserManager and deletes all users of a customer account.
 */
using Microsoft.AspNetCore.Identity;
using Braritor.DownloadPortal.Domain.Identity;
using Braritor.DownloadPortal.Infrastructure.Services.Interfaces;

namespace Braritor.DownloadPortal.Infrastructure.Services
{
    public class AccountManager : IAccountManager
    {
        private readonly UserManager<ApplicationUser> _userManager;

        public AccountManager(UserManager<ApplicationUser> userManager)
        {
            _userManager = userManager;
        }

        public Task<ApplicationUser?> GetUserByUserNameAsync(string userName)
        {
            // The null-forgiving operator only fits the task to the nullable return type; an
            // unknown name still yields null.
            return _userManager.FindByNameAsync(userName)!;
        }

        public Task<ApplicationUser?> GetUserByIdAsync(string userId)
        {
            return _userManager.FindByIdAsync(userId)!;
        }

        /// <summary>
        /// Deletes every user of the account; answers how many were deleted and the errors of
        /// those that were not.
        /// </summary>
        public async Task<(bool, int, string[])> DeleteUsersByAccountNumberAsync(string accountNumber)
        {
            // The users are loaded into a list before deleting, so the query is not still being
            // read while each deletion saves.
            var users = _userManager.Users.Where(u => u.AccountNumber == accountNumber).ToList();
            var errors = new List<string>();
            var count = 0;
            foreach (var user in users)
            {
                var result = await _userManager.DeleteAsync(user);
                if (result.Succeeded)
                {
                    count++;
                }
                else
                {
                    // Errors are prefixed with the user name, and deletion carries on with the
                    // next user after a failure.
                    errors.AddRange(result.Errors.Select(e => $"{user.UserName}: {e.Description}"));
                }
            }
            // For example, three users with one failing on two errors give false, 2 and two
            // messages.
            return (errors.Count == 0, count, errors.ToArray());
        }
    }
}
