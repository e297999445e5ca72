using Braritor.DownloadPortal.Domain;

namespace Braritor.DownloadPortal.Infrastructure.Services.Interfaces
{
    public interface ISubscriptionService
    {
        /// <summary>
        /// The customer's subscriptions to the product, with their Customer and Product.
        /// </summary>
        Task<List<Subscription>> GetSubscriptionsAsync(int customerId, int productId);
    }
}
