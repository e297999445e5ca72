/*
 * A Swashbuckle operation filter that marks secured endpoints in the generated OpenAPI document.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace Braritor.DownloadPortal.Web.Helpers
{
    /// <summary>
    /// Gives each operation behind [Authorize] the 401 and 403 responses and the "oauth2"
    /// requirement, so that Swagger UI sends its token.
    /// </summary>
    public class AuthorizeCheckOperationFilter : IOperationFilter
    {
        public void Apply(OpenApiOperation operation, OperationFilterContext context)
        {
            // Attributes of the action and of its controller count together, so [Authorize] on the
            // class covers every action.
            var attributes = context.MethodInfo.GetCustomAttributes(true)
                .Concat(context.MethodInfo.DeclaringType?.GetCustomAttributes(true) ?? Array.Empty<object>());
            // [AllowAnonymous] on either the action or its controller leaves the operation
            // unmarked.
            if (!attributes.OfType<AuthorizeAttribute>().Any() || attributes.OfType<AllowAnonymousAttribute>().Any())
            {
                return;
            }

            // TryAdd keeps any 401 or 403 response the operation already documents.
            operation.Responses.TryAdd("401", new OpenApiResponse { Description = "Unauthorized" });
            operation.Responses.TryAdd("403", new OpenApiResponse { Description = "Forbidden" });

            var oauth2Scheme = new OpenApiSecurityScheme
            {
                Reference = new OpenApiReference { Type = ReferenceType.SecurityScheme, Id = "oauth2" }
            };
            // The scheme id must match the "oauth2" security definition, and the scope is the API
            // resource seeded by IdentityServerEFDbInitializer.
            operation.Security.Add(new OpenApiSecurityRequirement
            {
                [oauth2Scheme] = new[] { "downloadportal_api" }
            });
        }
    }
}
