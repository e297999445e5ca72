/*
 * Lists a product's builds by filtering the context's ProductBuilds on ProductId. Rows come in no
 * set order and are not filtered by IsActive or IsDeleted, and an unknown id yields an empty list.
 */
using Microsoft.EntityFrameworkCore;
using Braritor.DownloadPortal.Domain;
using Braritor.DownloadPortal.Infrastructure.Services.Interfaces;

namespace Braritor.DownloadPortal.Infrastructure.Services
{
    public class ProductBuildService : IProductBuildService
    {
        private readonly IUnitOfWork _unitOfWork;

        public ProductBuildService(IUnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        public Task<List<ProductBuild>> GetProductBuildsAsync(int productId)
        {
            return _unitOfWork.Context.ProductBuilds.Where(b => b.ProductId == productId).ToListAsync();
        }
    }
}
