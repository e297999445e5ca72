using Microsoft.AspNetCore.Authorization;

namespace Braritor.DownloadPortal.Web.Authorization
{
    public class AssignRolesAuthorizationRequirement : IAuthorizationRequirement
    {
    }

    /// <summary>
    /// A user may change a user's roles from currentRoles to newRoles with the ManageRoles
    /// permission, or when the user is in every role that is added or removed.
    /// </summary>
    public class AssignRolesAuthorizationHandler : AuthorizationHandler<AssignRolesAuthorizationRequirement, (string[] newRoles, string[] currentRoles)>
    {
        protected override Task HandleRequirementAsync(AuthorizationHandlerContext context, AssignRolesAuthorizationRequirement requirement, (string[] newRoles, string[] currentRoles) roles)
        {
            var changedRoles = roles.newRoles.Except(roles.currentRoles).Union(roles.currentRoles.Except(roles.newRoles));
            if (context.User.HasClaim("permission", ApplicationPermissions.ManageRoles) || changedRoles.All(context.User.IsInRole))
            {
                context.Succeed(requirement);
            }
            return Task.CompletedTask;
        }
    }
}
