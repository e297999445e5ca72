/*
 * Drives the customer-facing download API and the administrator's download-history API against the
 * shared portal. Build links point at the file-share server that the fixture runs. Share writes a
 * file into the fixture's shares folder, and only builds whose file was written are expected in
 * listings. Each test creates its own customers through SubscribeAsync and its own users through
 * AddUserAsync, using fresh account numbers. It then logs in for a bearer token and checks listing
 * filters, recording and re-recording downloads, per-customer access, and history paging,
 * filtering, deletion and purging.
 */
using System.Net;
using System.Net.Http.Json;
using Braritor.DownloadPortal.Domain;
using Braritor.DownloadPortal.ViewModels;
using Xunit;

namespace Braritor.DownloadPortal.Web.Tests
{
    [Collection("portal")]
    public class DownloadTests
    {
        private readonly PortalFixture _fixture;
        private readonly PortalInstance _portal;

        public DownloadTests(PortalFixture fixture)
        {
            _fixture = fixture;
            _portal = fixture.Portal;
        }

        /// <summary>
        /// Makes an unsaved build whose Version is "1." plus the file name's length, e.g.
        /// "dl-shared.zip" has 13 characters and gives "1.13". Its link names that file on the
        /// fixture's file server.
        /// </summary>
        private ProductBuild Build(string fileName, DateTime? expirationDate = null, bool isDeleted = false) => new ProductBuild
        {
            FileName = fileName, Version = "1." + fileName.Length, ExpirationDate = expirationDate, IsDeleted = isDeleted,
            DownloadLink = $"{_fixture.NextCloudUrl}/s/{fileName}"
        };

        /// <summary>
        /// The written file is what makes the build's link count as shared; a build whose file was
        /// never written, like dl-unshared.zip, stays unlisted.
        /// </summary>
        private void Share(string fileName) => File.WriteAllText(Path.Combine(_fixture.SharesFolder, fileName), "build");

        [Fact]
        public async Task CustomerListsAndRecordsDownloadsAndAdministratorSeesThem()
        {
            Share("dl-shared.zip");
            // Two builds are subscribed, but only dl-shared.zip has a file, so the listing below
            // must hold just that one.
            var subscription = await _portal.SubscribeAsync("DL-100", "DL-PRODUCT", Build("dl-shared.zip"), Build("dl-unshared.zip"));
            var user = await _portal.AddUserAsync("dl100user", "DL-100");
            var customer = _portal.Client(await _portal.TokenAsync("dl100user"));

            var downloads = (await customer.GetFromJsonAsync<List<DownloadViewModel>>("api/download"))!;
            var download = Assert.Single(downloads);
            // The first listing pairs the product code, file name and derived version with no
            // download date yet.
            Assert.Equal(("DL-PRODUCT", "dl-shared.zip", "1.13", null), (download.Code, download.FileName, download.ProductBuildVersion, download.DownloadDate));

            // Posting the four ids records a download; the returned history carries the id and
            // name of the user the token belongs to, since the body sends no user.
            var created = await customer.PostAsJsonAsync("api/download", new { subscription.CustomerId, download.ProductId, download.ProductBuildId, download.SubscriptionId });
            var history = (await created.Content.ReadFromJsonAsync<DownloadHistoryViewModel>())!;
            Assert.Equal((user.Id, "dl100user"), (history.UserId, history.UserName));
            // Listing again now joins the new history row: its Id, the user name, and its date
            // within one millisecond.
            download = Assert.Single((await customer.GetFromJsonAsync<List<DownloadViewModel>>("api/download"))!);
            Assert.Equal((history.Id, "dl100user"), (download.Id, download.UserName));
            Assert.Equal(history.DownloadDate, download.DownloadDate!.Value, TimeSpan.FromMilliseconds(1));

            // A PUT with no body on an existing history id records the download again and must
            // return a later date than the first one.
            var again = await customer.PutAsync($"api/download/{history.Id}", null);
            Assert.True((await again.Content.ReadFromJsonAsync<DownloadHistoryViewModel>())!.DownloadDate > history.DownloadDate);

            await _portal.AddUserAsync("dl101user", "DL-101");
            var otherCustomer = _portal.Client(await _portal.TokenAsync("dl101user"));
            // A user of another account is refused with Forbidden, both for reading this user's
            // downloads and for re-recording this user's history row, while the owner gets OK.
            Assert.Equal(HttpStatusCode.Forbidden, (await otherCustomer.GetAsync($"api/download/user/{user.Id}")).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await otherCustomer.PutAsync($"api/download/{history.Id}", null)).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await customer.GetAsync($"api/download/user/{user.Id}")).StatusCode);

            var admin = await _portal.AdminAsync();
            // The administrator may read any user's downloads; this user's list holds exactly the
            // one history id recorded above.
            var forUser = (await admin.GetFromJsonAsync<List<DownloadViewModel>>($"api/download/user/{user.Id}"))!;
            Assert.Equal(new[] { history.Id }, forUser.Select(d => d.Id));

            // The endpoint answers with the caller's own customer record; the test expects its
            // name, and an empty account number in this answer.
            var own = (await customer.GetFromJsonAsync<Customer>("api/download/customer"))!;
            Assert.Equal(("Customer DL-100", ""), (own.Name, own.AccountNumber));
        }

        [Fact]
        public async Task OnlyActiveUnexpiredSharedBuildsOfActiveSubscriptionsAreListed()
        {
            // Expiry times are set from the start of today in UTC. A build expiring one hour after
            // midnight must be listed even once that hour has passed, while one expiring an hour
            // before midnight is gone.
            var today = DateTime.UtcNow.Date;
            foreach (var name in new[] { "r-today.zip", "r-expired.zip", "r-deleted.zip", "r-inactive.zip" }) Share(name);
            // Three builds on one active subscription expire today, expired yesterday, or are
            // deleted; only the first may appear.
            await _portal.SubscribeAsync("DL-200", "DL-RULES", Build("r-today.zip", today.AddHours(1)), Build("r-expired.zip", today.AddHours(-1)), Build("r-deleted.zip", null, true));
            using (var db = _portal.Db())
            {
                // The second customer's subscription is switched off in the database after
                // creation, since SubscribeAsync always creates active ones.
                var inactive = await _portal.SubscribeAsync("DL-201", "DL-INACTIVE", Build("r-inactive.zip"));
                db.Subscriptions.Single(s => s.Id == inactive.Id).IsActive = false;
                await db.SaveChangesAsync();
            }
            await _portal.AddUserAsync("dl200user", "DL-200");
            await _portal.AddUserAsync("dl201user", "DL-201");

            var listed = await _portal.Client(await _portal.TokenAsync("dl200user")).GetFromJsonAsync<List<DownloadViewModel>>("api/download");
            Assert.Equal(new[] { "r-today.zip" }, listed!.Select(d => d.FileName));
            // The inactive subscription's build is shared and active but must not be listed, so
            // dl201user sees an empty list.
            Assert.Empty((await _portal.Client(await _portal.TokenAsync("dl201user")).GetFromJsonAsync<List<DownloadViewModel>>("api/download"))!);
        }

        [Fact]
        public async Task DownloadRequestsWithoutAccountOrIdsAnswerBadRequest()
        {
            // A user with no account number gets BadRequest for listing, and a post with customer
            // id 0 is rejected with the message asserted below.
            await _portal.AddUserAsync("noaccount", null);
            var user = _portal.Client(await _portal.TokenAsync("noaccount"));
            Assert.Equal(HttpStatusCode.BadRequest, (await user.GetAsync("api/download")).StatusCode);

            var zeroIds = await user.PostAsJsonAsync("api/download", new { customerId = 0, productId = 1, productBuildId = 1, subscriptionId = 1 });
            Assert.Equal(HttpStatusCode.BadRequest, zeroIds.StatusCode);
            Assert.Contains("Customer id must be greater than 0.", await zeroIds.Content.ReadAsStringAsync());
            // An unknown history id answers NotFound.
            Assert.Equal(HttpStatusCode.NotFound, (await user.PutAsync("api/download/999999", null)).StatusCode);
        }

        [Fact]
        public async Task AdministratorReadsDeletesAndPurgesDownloadHistory()
        {
            // A subscription without builds is enough, because the history rows are inserted
            // directly with chosen dates.
            var subscription = await _portal.SubscribeAsync("DH-100", "DH-CODE");
            var old = new DateTime(2019, 5, 1, 0, 0, 0, DateTimeKind.Utc);
            // The first two rows lie years in the past, one day apart, and the third is now, all
            // for the subscribed product. The fourth row uses a product id 1000 higher, so
            // filtering by code can leave it out.
            var records = new[] { old, old.AddDays(1), DateTime.UtcNow }
                .Select(date => new DownloadHistory { CustomerId = subscription.CustomerId, ProductId = subscription.ProductId, DownloadDate = date }).ToList();
            records.Add(new DownloadHistory { CustomerId = subscription.CustomerId, ProductId = subscription.ProductId + 1000, DownloadDate = DateTime.UtcNow });
            using (var db = _portal.Db())
            {
                db.DownloadHistories.AddRange(records);
                await db.SaveChangesAsync();
            }
            var admin = await _portal.AdminAsync();

            var byCustomer = (await admin.GetFromJsonAsync<List<DownloadHistoryViewModel>>($"api/downloadhistory/customer/{subscription.CustomerId}"))!;
            // All four rows belong to the customer, whatever their product.
            Assert.Equal(4, byCustomer.Count);
            // The route values 2/3 are read as page 2 of size 3, which over four rows leaves one.
            Assert.Single((await admin.GetFromJsonAsync<List<DownloadHistoryViewModel>>($"api/downloadhistory/customer/{subscription.CustomerId}/2/3"))!);
            var byCode = (await admin.GetFromJsonAsync<List<DownloadHistoryViewModel>>($"api/downloadhistory/customer/{subscription.CustomerId}/product/DH-CODE"))!;
            // Filtering by code drops the other product's row and lists the remaining three newest
            // first, which is their insert order reversed.
            Assert.Equal(records.Take(3).Select(r => r.Id).Reverse(), byCode.Select(h => h.Id));
            // An unknown customer id answers NotFound rather than an empty list.
            Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("api/downloadhistory/customer/999999")).StatusCode);

            Assert.Equal(records[3].Id, (await admin.GetFromJsonAsync<DownloadHistoryViewModel>($"api/downloadhistory/{records[3].Id}"))!.Id);
            // The deleted row can no longer be read, and id 0 is refused as BadRequest.
            Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"api/downloadhistory/{records[3].Id}")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"api/downloadhistory/{records[3].Id}")).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await admin.DeleteAsync("api/downloadhistory/0")).StatusCode);

            // The cut-off lies two days after the oldest row, so only the two old rows fall before
            // it, and the body reports the count 2.
            var purged = await admin.PostAsync("api/downloadhistory/purge?expirationDate=2019-05-03", null);
            Assert.Equal("2", await purged.Content.ReadAsStringAsync());
            // Without a date, the purge must leave this customer's history empty.
            await admin.PostAsync("api/downloadhistory/purge", null);
            Assert.Empty((await admin.GetFromJsonAsync<List<DownloadHistoryViewModel>>($"api/downloadhistory/customer/{subscription.CustomerId}"))!);
        }
    }
}
