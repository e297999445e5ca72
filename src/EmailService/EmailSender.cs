/*
 * Sends a Message by SMTP with the settings of an SmtpConfiguration, reporting failure as a result
 * rather than an exception.
 */
using System.Net;
using System.Net.Mail;

namespace Braritor.DownloadPortal.EmailService
{
    public class EmailSender : IEmailSender
    {
        private readonly SmtpConfiguration _config;

        public EmailSender(SmtpConfiguration config)
        {
            _config = config;
        }

        public async Task<(bool, string)> SendEmailAsync(Message message)
        {
            try
            {
                using var mail = new MailMessage { From = new MailAddress(_config.From), Subject = message.Subject, Body = message.Content, IsBodyHtml = message.IsHtml };
                // Each recipient string is parsed as an address when it is added.
                message.To.ForEach(mail.To.Add);

                using var client = new SmtpClient(_config.SmtpServer, _config.Port) { EnableSsl = _config.EnableSsl };
                if (!string.IsNullOrWhiteSpace(_config.UserName))
                {
                    client.Credentials = new NetworkCredential(_config.UserName, _config.Password);
                }
                await client.SendMailAsync(mail);
                return (true, "");
            }
            catch (Exception ex)
            {
                // Any failure, from a malformed sender or recipient address to a refused
                // connection, comes back as false with the exception's message.
                return (false, ex.Message);
            }
        }
    }
}
