using Braritor.DownloadPortal.Domain;

namespace Braritor.DownloadPortal.Infrastructure.Services.Interfaces
{
    /// <summary>
    /// A page number and a page size of -1 each ask for the whole list.
    /// </summary>
    public interface IProductService
    {
        Task<(bool, string[])> CreateProductAsync(Product product);
        Task<List<Product>> GetProductsAsync(int pageNumber, int pageSize);
        Task<Product?> GetProductByIdAsync(int id);
        List<Product> Search(Func<Product, bool> predicate);
        Task<(bool, string[])> UpdateProductAsync(Product productInDb, Product product);
        Task<(bool, string[])> DeleteProductAsync(Product product);
    }
}
