namespace Braritor.DownloadPortal.EmailService
{
    public interface IEmailSender
    {
        /// <summary>
        /// Answers whether the message was sent, and the error when it was not.
        /// </summary>
        Task<(bool, string)> SendEmailAsync(Message message);
    }
}
