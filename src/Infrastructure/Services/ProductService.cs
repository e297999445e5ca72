/*
 * Keeps products through the shared unit of work and saves each change at once. Create and update
 * refuse a Code that another product already holds, answering false and a message; every other
 * write answers true, and a failing save throws instead.
 */
using Microsoft.EntityFrameworkCore;
using Braritor.DownloadPortal.Domain;
using Braritor.DownloadPortal.Infrastructure.Services.Interfaces;

namespace Braritor.DownloadPortal.Infrastructure.Services
{
    public class ProductService : IProductService
    {
        private readonly IUnitOfWork _unitOfWork;

        public ProductService(IUnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        public async Task<(bool, string[])> CreateProductAsync(Product product)
        {
            if (await _unitOfWork.Context.Products.AnyAsync(p => p.Code == product.Code))
            {
                return (false, new[] { $"Product with ship code = {product.Code} already exists." });
            }

            _unitOfWork.Context.Products.Add(product);
            await _unitOfWork.SaveChangesAsync();
            return (true, Array.Empty<string>());
        }

        public Task<List<Product>> GetProductsAsync(int pageNumber, int pageSize)
        {
            // Ordering by Id keeps pages stable. For example, page 3 of size 10 skips 20 rows and
            // takes 10, while zero or negative values return every product.
            return _unitOfWork.Context.Products.OrderBy(p => p.Id).Page(pageNumber, pageSize).ToListAsync();
        }

        public Task<Product?> GetProductByIdAsync(int id)
        {
            return _unitOfWork.Context.Products.FirstOrDefaultAsync(p => p.Id == id);
        }

        public List<Product> Search(Func<Product, bool> predicate)
        {
            // A Func rather than an expression makes this LINQ to Objects: the whole table is read
            // without tracking and then filtered in memory.
            return _unitOfWork.Context.Products.AsNoTracking().Where(predicate).ToList();
        }

        /// <summary>
        /// Copies the edited values onto the stored product.
        /// </summary>
        public async Task<(bool, string[])> UpdateProductAsync(Product productInDb, Product product)
        {
            // Leaving out the stored product's own Id lets an unchanged Code pass.
            if (await _unitOfWork.Context.Products.AnyAsync(p => p.Id != productInDb.Id && p.Code == product.Code))
            {
                return (false, new[] { $"Product with ship code = {product.Code} already exists." });
            }

            // SetValues marks only the properties whose values differ, and the save writes them
            // only if productInDb is tracked by this context, as the result of GetProductByIdAsync
            // is.
            _unitOfWork.Context.Entry(productInDb).CurrentValues.SetValues(product);
            await _unitOfWork.SaveChangesAsync();
            return (true, Array.Empty<string>());
        }

        public async Task<(bool, string[])> DeleteProductAsync(Product product)
        {
            _unitOfWork.Context.Products.Remove(product);
            await _unitOfWork.SaveChangesAsync();
            return (true, Array.Empty<string>());
        }
    }
}
