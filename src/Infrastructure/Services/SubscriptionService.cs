/*
 * Fetches one customer's subscriptions to one product through the unit of work's context.
 */
using Microsoft.EntityFrameworkCore;
using Braritor.DownloadPortal.Domain;
using Braritor.DownloadPortal.Infrastructure.Services.Interfaces;

namespace Braritor.DownloadPortal.Infrastructure.Services
{
    public class SubscriptionService : ISubscriptionService
    {
        private readonly IUnitOfWork _unitOfWork;

        public SubscriptionService(IUnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        public Task<List<Subscription>> GetSubscriptionsAsync(int customerId, int productId)
        {
            // Both Include calls load the related Customer and Product in the same query, and
            // ordering by Id keeps the results stable; no match gives an empty list, not null.
            return _unitOfWork.Context.Subscriptions.Include(s => s.Customer).Include(s => s.Product)
                .Where(s => s.CustomerId == customerId && s.ProductId == productId).OrderBy(s => s.Id).ToListAsync();
        }
    }
}
