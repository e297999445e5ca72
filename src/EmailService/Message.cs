/*
 * An immutable e-mail to send: recipients, subject, body and whether the body is HTML; the
 * recipient list is kept as passed, not copied.
 */
namespace Braritor.DownloadPortal.EmailService
{
    public class Message
    {
        public Message(List<string> to, string subject, string content, bool isHtml)
        {
            To = to;
            Subject = subject;
            Content = content;
            IsHtml = isHtml;
        }

        public List<string> To { get; }
        public string Subject { get; }
        public string Content { get; }
        public bool IsHtml { get; }
    }
}
