/*
 * Prepares IdentityServer's stored configuration at start-up. After migrating the grant and
 * configuration stores, it adds the OpenID and profile identity resources, the API resource and
 * the Swagger UI client, each only when its table is empty. All of these are saved together in one
 * call at the end.
 */
using IdentityServer4.EntityFramework.DbContexts;
using IdentityServer4.EntityFramework.Mappers;
using IdentityServer4.Models;
using Microsoft.EntityFrameworkCore;

namespace Braritor.DownloadPortal.Infrastructure
{
    /// <summary>
    /// Migrates the IdentityServer stores and, when they are empty, adds the identity resources,
    /// the API and the Swagger UI client.
    /// </summary>
    public class IdentityServerEFDbInitializer : IIdpDatabaseInitializer
    {
        private readonly PersistedGrantDbContext _persistedGrantContext;
        private readonly ConfigurationDbContext _configurationContext;

        public IdentityServerEFDbInitializer(PersistedGrantDbContext persistedGrantContext, ConfigurationDbContext configurationContext)
        {
            _persistedGrantContext = persistedGrantContext;
            _configurationContext = configurationContext;
        }

        public async Task SeedAsync()
        {
            await _persistedGrantContext.Database.MigrateAsync();
            await _configurationContext.Database.MigrateAsync();

            // Each table is checked on its own, so a store with clients but no identity resources
            // still gets the resources.
            if (!await _configurationContext.IdentityResources.AnyAsync())
            {
                _configurationContext.IdentityResources.Add(new IdentityResources.OpenId().ToEntity());
                _configurationContext.IdentityResources.Add(new IdentityResources.Profile().ToEntity());
            }

            if (!await _configurationContext.ApiResources.AnyAsync())
            {
                // Listing name, role and permission as the API's user claims is what lets
                // ProfileService's claims into its access tokens.
                _configurationContext.ApiResources.Add(new ApiResource("downloadportal_api", "Download Portal API", new[] { "name", "role", "permission" }).ToEntity());
            }

            if (!await _configurationContext.Clients.AnyAsync())
            {
                // The resource owner password grant lets Swagger UI exchange a user name and
                // password directly for a token.
                _configurationContext.Clients.Add(new Client
                {
                    ClientId = "swaggerui",
                    ClientName = "Swagger UI",
                    AllowedGrantTypes = GrantTypes.ResourceOwnerPassword,
                    // The secret that Swagger UI sends.
                    ClientSecrets = { new Secret("no_password".Sha256()) },
                    AllowedScopes = { "openid", "profile", "downloadportal_api" }
                }.ToEntity());
            }

            await _configurationContext.SaveChangesAsync();
        }
    }
}
