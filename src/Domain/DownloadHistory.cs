namespace Braritor.DownloadPortal.Domain
{
    /// <summary>
    /// One user's download of a product build through a subscription; a re-download updates the
    /// user and the date.
    /// </summary>
    public class DownloadHistory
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
