namespace Braritor.DownloadPortal.Infrastructure
{
    /// <summary>
    /// Bound to the root of the configuration.
    /// </summary>
    public class AppSettings
    {
        /// <summary>
        /// The first administrator, added when the database has no user.
        /// </summary>
        public string? AdminUserName { get; set; }
        public string? AdminEmail { get; set; }
        public string? AdminPassword { get; set; }
    }
}
