using Microsoft.AspNetCore.Authorization;

namespace Braritor.DownloadPortal.Web.Authorization
{
    public class ViewRoleAuthorizationRequirement : IAuthorizationRequirement
    {
    }

    /// <summary>
    /// A user may view a role, whose name is the resource, with the ViewRoles permission, or when
    /// the user is in it.
    /// </summary>
    public class ViewRoleAuthorizationHandler : AuthorizationHandler<ViewRoleAuthorizationRequirement, string>
    {
        protected override Task HandleRequirementAsync(AuthorizationHandlerContext context, ViewRoleAuthorizationRequirement requirement, string roleName)
        {
            if (context.User.HasClaim("permission", ApplicationPermissions.ViewRoles) || context.User.IsInRole(roleName))
            {
                context.Succeed(requirement);
            }
            return Task.CompletedTask;
        }
    }
}
