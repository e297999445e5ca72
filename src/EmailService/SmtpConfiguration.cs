namespace Braritor.DownloadPortal.EmailService
{
    /// <summary>
    /// The "SmtpConfig" section. With no UserName the server is used without credentials.
    /// </summary>
    public class SmtpConfiguration
    {
        public string From { get; set; } = "";
        public string SmtpServer { get; set; } = "";
        public int Port { get; set; }
        public bool EnableSsl { get; set; }
        public string? UserName { get; set; }
        public string? Password { get; set; }
    }
}
