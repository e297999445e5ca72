namespace Braritor.DownloadPortal.Domain
{
    /// <summary>
    /// A product build that a customer may download through one of its subscriptions.
    /// </summary>
    public class Download
    {
        public int ProductId { get; set; }
        public int ProductBuildId { get; set; }
        public int SubscriptionId { get; set; }
        public string Code { get; set; } = "";
        public string? FileName { get; set; }
        public string? ProductBuildVersion { get; set; }
        public DateTime? ExpirationDate { get; set; }
        public string? DownloadLink { get; set; }
    }
}
