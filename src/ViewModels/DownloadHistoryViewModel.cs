/*
 * A download history record as the tests read it back: the four ids, the downloading user's id and
 * name, and when the download happened.
 */
namespace Braritor.DownloadPortal.ViewModels
{
    public class DownloadHistoryViewModel
    {
        public int Id { get; set; }
        public int CustomerId { get; set; }
        public int ProductId { get; set; }
        public int ProductBuildId { get; set; }
        public int SubscriptionId { get; set; }
        public string? UserId { get; set; }
        public string? UserName { get; set; }
        public DateTime DownloadDate { get; set; }
    }
}
