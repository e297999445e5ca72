/*
 * Answers IdentityServer's two questions about a token request's subject, which claims to issue
 * and whether the user may still get tokens, each by looking the user up by the subject id. Claims
 * are gathered role by role, so a user's permissions are the union of its roles' permissions, and
 * a permission held by two roles is added twice.
 */
using System.Security.Claims;
using IdentityServer4.Extensions;
using IdentityServer4.Models;
using IdentityServer4.Services;
using Microsoft.AspNetCore.Identity;
using Braritor.DownloadPortal.Domain.Identity;

namespace Braritor.DownloadPortal.Web.Authorization
{
    /// <summary>
    /// Puts the user's name, roles and the roles' permissions into tokens; a missing or locked-out
    /// user is not active.
    /// </summary>
    public class ProfileService : IProfileService
    {
        private readonly UserManager<ApplicationUser> _userManager;
        private readonly RoleManager<ApplicationRole> _roleManager;

        public ProfileService(UserManager<ApplicationUser> userManager, RoleManager<ApplicationRole> roleManager)
        {
            _userManager = userManager;
            _roleManager = roleManager;
        }

        public async Task GetProfileDataAsync(ProfileDataRequestContext context)
        {
            var user = await _userManager.FindByIdAsync(context.Subject.GetSubjectId());
            if (user == null)
            {
                return;
            }

            var claims = new List<Claim> { new Claim("name", user.UserName) };
            foreach (var roleName in await _userManager.GetRolesAsync(user))
            {
                claims.Add(new Claim("role", roleName));
                var role = await _roleManager.FindByNameAsync(roleName);
                // Only the role's "permission" claims are copied; any other claim type on a role
                // stays out of tokens.
                claims.AddRange((await _roleManager.GetClaimsAsync(role)).Where(c => c.Type == "permission"));
            }
            // The context keeps only the claim types that were requested, such as those the API
            // resource lists.
            context.AddRequestedClaims(claims);
        }

        public async Task IsActiveAsync(IsActiveContext context)
        {
            var user = await _userManager.FindByIdAsync(context.Subject.GetSubjectId());
            context.IsActive = user != null && !await _userManager.IsLockedOutAsync(user);
        }
    }
}
