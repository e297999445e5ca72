/*
 * Prepares both databases at start-up and seeds identity data. SeedAsync migrates the application
 * and Identity contexts first, so their tables exist before the role and user managers are used.
 * It then ensures two roles and, when the user table is empty, creates the administrator. Any
 * Identity failure is raised as an exception carrying the joined error descriptions.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Braritor.DownloadPortal.Domain.Identity;
using Braritor.DownloadPortal.Web.Authorization;

namespace Braritor.DownloadPortal.Infrastructure
{
    /// <summary>
    /// Migrates the application and user databases, then adds the roles and, on a database with
    /// no user, the first administrator from the settings.
    /// </summary>
    public class DatabaseInitializer : IDatabaseInitializer
    {
        private readonly ApplicationDbContext _context;
        private readonly IdpDbContext _idpContext;
        private readonly UserManager<ApplicationUser> _userManager;
        private readonly RoleManager<ApplicationRole> _roleManager;
        private readonly AppSettings _appSettings;
        private readonly ILogger _logger;

        public DatabaseInitializer(ApplicationDbContext context, IdpDbContext idpContext, UserManager<ApplicationUser> userManager,
            RoleManager<ApplicationRole> roleManager, IOptions<AppSettings> appSettings, ILogger<DatabaseInitializer> logger)
        {
            _context = context;
            _idpContext = idpContext;
            _userManager = userManager;
            _roleManager = roleManager;
            // The settings are read once, when the initializer is built.
            _appSettings = appSettings.Value;
            _logger = logger;
        }

        public async Task SeedAsync()
        {
            await _context.Database.MigrateAsync();
            await _idpContext.Database.MigrateAsync();

            // The administrator role carries all four permissions; customer has none.
            await EnsureRoleAsync("administrator", ApplicationPermissions.ViewUsers, ApplicationPermissions.ManageUsers,
                ApplicationPermissions.ViewRoles, ApplicationPermissions.ManageRoles);
            await EnsureRoleAsync("customer");

            // Only an empty user table gets the administrator, so a restart, or a deleted
            // administrator with other users left, adds none.
            if (!await _userManager.Users.AnyAsync())
            {
                var admin = new ApplicationUser
                {
                    UserName = _appSettings.AdminUserName,
                    Email = _appSettings.AdminEmail,
                    // Sign-in requires a confirmed e-mail.
                    EmailConfirmed = true
                };
                // A password rejected by the Identity rules stops seeding with an exception, and
                // the user is then not added to the role.
                ThrowOnFailure(await _userManager.CreateAsync(admin, _appSettings.AdminPassword));
                ThrowOnFailure(await _userManager.AddToRoleAsync(admin, "administrator"));
                _logger.LogInformation("Added the administrator " + admin.UserName);
            }
        }

        private async Task EnsureRoleAsync(string roleName, params string[] permissions)
        {
            // An existing role is left as it is; permissions are only attached when the role is
            // first created.
            if (await _roleManager.RoleExistsAsync(roleName))
            {
                return;
            }

            var role = new ApplicationRole(roleName);
            ThrowOnFailure(await _roleManager.CreateAsync(role));
            foreach (var permission in permissions)
            {
                ThrowOnFailure(await _roleManager.AddClaimAsync(role, new Claim("permission", permission)));
            }
        }

        private static void ThrowOnFailure(IdentityResult result)
        {
            if (!result.Succeeded)
            {
                // Two errors, for example, become the single message "first, second".
                throw new Exception(string.Join(", ", result.Errors.Select(e => e.Description)));
            }
        }
    }
}
