namespace Braritor.DownloadPortal.Infrastructure
{
    /// <summary>
    /// The NextCloud server that holds the shared download links, and the account its API is
    /// called with.
    /// </summary>
    public class NextCloudConfiguration
    {
        public string Url { get; set; } = "";
        public string? UserName { get; set; }
        public string? Password { get; set; }
    }
}
