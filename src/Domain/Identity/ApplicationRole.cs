/*
 * An Identity role; the string constructor hands the role name to IdentityRole.
 */
using Microsoft.AspNetCore.Identity;

namespace Braritor.DownloadPortal.Domain.Identity
{
    public class ApplicationRole : IdentityRole
    {
        public ApplicationRole()
        {
        }

        public ApplicationRole(string roleName) : base(roleName)
        {
        }
    }
}
