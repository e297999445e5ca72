using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Infrastructure;

namespace Braritor.DownloadPortal.Web.Authorization
{
    /// <summary>
    /// A user may view a user, whose id is the resource, with the ViewUsers permission, or when it
    /// is that user.
    /// </summary>
    public class ViewUserAuthorizationHandler : AuthorizationHandler<OperationAuthorizationRequirement, string>
    {
        protected override Task HandleRequirementAsync(AuthorizationHandlerContext context, OperationAuthorizationRequirement requirement, string targetUserId)
        {
            if (requirement.Name == ApplicationPermissions.ViewUsers
                && (context.User.HasClaim("permission", ApplicationPermissions.ViewUsers) || context.User.FindFirst("sub")?.Value == targetUserId))
            {
                context.Succeed(requirement);
            }
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// A user may manage a user, whose id is the resource, with the ManageUsers permission, or when
    /// it is that user.
    /// </summary>
    public class ManageUserAuthorizationHandler : AuthorizationHandler<OperationAuthorizationRequirement, string>
    {
        protected override Task HandleRequirementAsync(AuthorizationHandlerContext context, OperationAuthorizationRequirement requirement, string targetUserId)
        {
            if (requirement.Name == ApplicationPermissions.ManageUsers
                && (context.User.HasClaim("permission", ApplicationPermissions.ManageUsers) || context.User.FindFirst("sub")?.Value == targetUserId))
            {
                context.Succeed(requirement);
            }
            return Task.CompletedTask;
        }
    }
}
