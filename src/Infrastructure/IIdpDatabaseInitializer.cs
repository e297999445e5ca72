/*
 * Seeds the IdentityServer stores; IdentityServerEFDbInitializer migrates them and adds the
 * configuration.
 */
namespace Braritor.DownloadPortal.Infrastructure
{
    public interface IIdpDatabaseInitializer
    {
        Task SeedAsync();
    }
}
