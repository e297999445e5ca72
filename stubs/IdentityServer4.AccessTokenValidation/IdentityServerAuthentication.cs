// Stand-in for the IdentityServer4.AccessTokenValidation package, which the registry does not
// serve. It holds only what Program.cs calls and hands JWT validation on to JwtBearer.
using System;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.DependencyInjection;

namespace IdentityServer4.AccessTokenValidation
{
    public enum SupportedTokens
    {
        Both,
        Jwt,
        Reference
    }

    public class IdentityServerAuthenticationOptions
    {
        public string? Authority { get; set; }
        public bool RequireHttpsMetadata { get; set; } = true;
        public string? ApiName { get; set; }
        // Only JWTs are validated by this stand-in, whatever the value.
        public SupportedTokens SupportedTokens { get; set; }
    }

    public static class IdentityServerAuthenticationExtensions
    {
        /// <summary>
        /// Registers JwtBearer under the scheme "Bearer": the token's audience must be ApiName, and
        /// its claims keep their JWT names, with "name" and "role" as the name and role claims.
        /// </summary>
        public static AuthenticationBuilder AddIdentityServerAuthentication(this AuthenticationBuilder builder, Action<IdentityServerAuthenticationOptions> configureOptions)
        {
            var options = new IdentityServerAuthenticationOptions();
            configureOptions(options);
            return builder.AddJwtBearer("Bearer", o =>
            {
                o.Authority = options.Authority;
                o.RequireHttpsMetadata = options.RequireHttpsMetadata;
                o.Audience = options.ApiName;
                o.MapInboundClaims = false;
                o.TokenValidationParameters.NameClaimType = "name";
                o.TokenValidationParameters.RoleClaimType = "role";
            });
        }
    }
}
