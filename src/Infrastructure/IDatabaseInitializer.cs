/*
 * Seeds the application databases; DatabaseInitializer migrates them and adds roles and
 * administrator.
 */
namespace Braritor.DownloadPortal.Infrastructure
{
    public interface IDatabaseInitializer
    {
        Task SeedAsync();
    }
}
