/*
 * Declares a query that lists the builds belonging to one product.
 */
using Braritor.DownloadPortal.Domain;

namespace Braritor.DownloadPortal.Infrastructure.Services.Interfaces
{
    public interface IProductBuildService
    {
        Task<List<ProductBuild>> GetProductBuildsAsync(int productId);
    }
}
