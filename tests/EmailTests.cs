/*
 * Checks the administrator's update-mail endpoint, which mails one build of a customer's product
 * to a list of addresses. Each subscription gets three builds: one expiring in ten days, one
 * expiring years later, and one already expired. Only the build that expires last is expected in
 * the mail. Sent mail is read from the fixture's SMTP sink output. The failure cases also use the
 * Tuned program, whose SMTP port has no listener.
 */
using System.Net;
using System.Net.Http.Json;
using Braritor.DownloadPortal.Domain;
using Xunit;

namespace Braritor.DownloadPortal.Web.Tests
{
    [Collection("portal")]
    public class EmailTests
    {
        private readonly PortalFixture _fixture;

        public EmailTests(PortalFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// The account number also becomes the product code's suffix, so each test gets its own
        /// customer and product.
        /// </summary>
        private static Task<Subscription> SubscribeAsync(PortalInstance portal, string accountNumber) =>
            portal.SubscribeAsync(accountNumber, "EM-" + accountNumber,
                new ProductBuild { Version = "3.0", Description = "Older build", ExpirationDate = DateTime.UtcNow.Date.AddDays(10) },
                new ProductBuild { Version = "3.1", Description = "Faster & safer", ExpirationDate = new DateTime(2031, 1, 2, 0, 0, 0, DateTimeKind.Utc) },
                new ProductBuild { Version = "9.9", Description = "Expired build", ExpirationDate = DateTime.UtcNow.Date.AddDays(-1) });

        [Fact]
        public async Task AdministratorSendsTheBuildThatExpiresLastToEachAddress()
        {
            var portal = _fixture.Portal;
            var subscription = await SubscribeAsync(portal, "EM-100");
            var admin = await portal.AdminAsync();

            // The route carries the customer and product ids, and the body is a JSON array of
            // addresses.
            var response = await admin.PostAsJsonAsync($"api/customer/sendUpdateEmails/{subscription.CustomerId}/{subscription.ProductId}", new[] { "one@mail.example", "two@mail.example" });
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);

            var mail = _fixture.Mail;
            // Delivery is awaited by polling the sink output every 100 ms, up to 50 tries, until
            // the second address appears; Mail is read afresh on each pass.
            for (var i = 0; i < 50 && !mail.Contains("two@mail.example"); i++, mail = _fixture.Mail) await Task.Delay(100);
            // The sink prints the quoted-printable body as it came.
            mail = mail.Replace("=\n", "").Replace("=0A", "\n").Replace("=3D", "=");
            Assert.Contains("To: one@mail.example", mail);
            Assert.Contains("To: two@mail.example", mail);
            Assert.Contains("Subject: BrariTor Download Portal - An Update Available", mail);
            Assert.Contains("text/html", mail);
            // Version 3.1 and its expiry date must appear, with its description HTML-encoded so
            // "&" becomes "&amp;", while the description of the build expiring sooner must not
            // appear.
            Assert.Contains("Version: 3.1", mail);
            Assert.Contains("Faster &amp; safer", mail);
            Assert.Contains("2031-01-02", mail);
            // The logo and the link both use the program's base URL, so a configured path prefix
            // would appear here too.
            Assert.Contains($"<img src=\"{portal.BaseUrl}/assets/images/logo_braritor.png\"", mail);
            Assert.Contains($"<a href=\"{portal.BaseUrl}\">", mail);
            Assert.DoesNotContain("Older build", mail);
        }

        [Fact]
        public async Task SendsWithoutAddressesActiveSubscriptionOrMailServerAnswerBadRequest()
        {
            var admin = await _fixture.Portal.AdminAsync();
            var subscription = await SubscribeAsync(_fixture.Portal, "EM-200");
            var url = $"api/customer/sendUpdateEmails/{subscription.CustomerId}/{subscription.ProductId}";
            // An empty address array is answered with this exact message.
            var noAddress = await admin.PostAsJsonAsync(url, new string[0]);
            Assert.Equal("email address is not provided.", await noAddress.Content.ReadAsStringAsync());

            using (var db = _fixture.Portal.Db())
            {
                // The subscription is deactivated directly in the database, and the send must then
                // fail with a message saying it is not active.
                db.Subscriptions.Single(s => s.Id == subscription.Id).IsActive = false;
                await db.SaveChangesAsync();
            }
            var inactive = await admin.PostAsJsonAsync(url, new[] { "a@mail.example" });
            Assert.Equal(HttpStatusCode.BadRequest, inactive.StatusCode);
            Assert.Contains("is not active", await inactive.Content.ReadAsStringAsync());

            // The tuned program's SMTP port has no server.
            var tuned = _fixture.Tuned;
            // Tuned has its own database, so a fresh subscription is created there.
            subscription = await SubscribeAsync(tuned, "EM-300");
            var noServer = await (await tuned.AdminAsync()).PostAsJsonAsync($"api/customer/sendUpdateEmails/{subscription.CustomerId}/{subscription.ProductId}", new[] { "a", "b" });
            Assert.Equal(HttpStatusCode.BadRequest, noServer.StatusCode);
            // The two addresses "a" and "b" come back in the error joined by a semicolon.
            Assert.Equal("failed to send email to a;b", await noServer.Content.ReadAsStringAsync());
        }
    }
}
