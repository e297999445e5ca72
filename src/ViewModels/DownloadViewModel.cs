namespace Braritor.DownloadPortal.ViewModels
{
    /// <summary>
    /// An available download; Id, DownloadDate and UserName come from its latest download history,
    /// and stay empty until it is first downloaded.
    /// </summary>
    public class DownloadViewModel
    {
        public int Id { get; set; }
        public DateTime? DownloadDate { get; set; }
        public string? UserName { get; set; }
        public int ProductId { get; set; }
        public int ProductBuildId { get; set; }
        public int SubscriptionId { get; set; }
        public string? Code { get; set; }
        public string? FileName { get; set; }
        public string? ProductBuildVersion { get; set; }
        public DateTime? ExpirationDate { get; set; }
        public string? DownloadLink { get; set; }
    }
}
