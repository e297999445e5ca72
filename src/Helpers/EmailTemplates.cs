/*
 * Holds the product update e-mail template in a static field and fills its placeholders;
 * Initialize must run first, or every e-mail comes out empty.
 */
using System.Net;
using Microsoft.AspNetCore.Hosting;

namespace Braritor.DownloadPortal.Web.Helpers
{
    public static class EmailTemplates
    {
        private static string _productUpdateEmailTemplate = "";

        /// <summary>
        /// Reads the templates under Helpers/Templates of the content root.
        /// </summary>
        public static void Initialize(IWebHostEnvironment environment)
        {
            _productUpdateEmailTemplate = File.ReadAllText(Path.Combine(environment.ContentRootPath, "Helpers", "Templates", "ProductUpdateEmail.template"));
        }

        public static string GetProductUpdateEmail(string? description, string? version, DateTime? expirationDate, string logoUrl, string baseUrl)
        {
            // Description and version are HTML-encoded, and a null one removes its placeholder;
            // the URLs go in as given, and a missing expiration date reads "none".
            return _productUpdateEmailTemplate
                .Replace("{description}", WebUtility.HtmlEncode(description))
                .Replace("{version}", WebUtility.HtmlEncode(version))
                .Replace("{expirationDate}", expirationDate?.ToString("yyyy-MM-dd") ?? "none")
                .Replace("{logoUrl}", logoUrl)
                .Replace("{baseUrl}", baseUrl);
        }
    }
}
