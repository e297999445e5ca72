/*
 * Carries the customer, product, build and subscription ids that a download request posts.
 */
namespace Braritor.DownloadPortal.ViewModels
{
    public class DownloadHistoryCreateModel
    {
        public int CustomerId { get; set; }
        public int ProductId { get; set; }
        public int ProductBuildId { get; set; }
        public int SubscriptionId { get; set; }
    }
}
