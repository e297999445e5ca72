using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Braritor.DownloadPortal.Domain.Identity;

namespace Braritor.DownloadPortal.Infrastructure
{
    /// <summary>
    /// The ASP.NET Identity stores: users, roles and their claims.
    /// </summary>
    public class IdpDbContext : IdentityDbContext<ApplicationUser, ApplicationRole, string>
    {
        public IdpDbContext(DbContextOptions<IdpDbContext> options) : base(options)
        {
        }
    }
}
