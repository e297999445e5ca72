/*
 * Exercises the customer API end to end as an administrator against the running portal. Both tests
 * share the collection's one program and database, so they create their own customers with
 * distinct account numbers and never assume an empty table. The first test walks create, list,
 * paging, get, search, update and delete. It then checks that deleting a customer also stops its
 * users from logging in and removes its download history. The second test checks the error answers
 * for conflicting ids, blank names, repeated account numbers, unknown ids and a zero id.
 */
using System.Net;
using System.Net.Http.Json;
using Braritor.DownloadPortal.Domain;
using Braritor.DownloadPortal.ViewModels;
using Xunit;

namespace Braritor.DownloadPortal.Web.Tests
{
    /// <summary>
    /// Joining the "portal" collection hands this class the shared PortalFixture, and xUnit runs it
    /// one test class at a time with the other portal classes.
    /// </summary>
    [Collection("portal")]
    public class CustomerTests
    {
        private readonly PortalInstance _portal;

        public CustomerTests(PortalFixture fixture)
        {
            _portal = fixture.Portal;
        }

        private static async Task<CustomerViewModel> CreateAsync(HttpClient admin, string name, string accountNumber)
        {
            // The name is sent padded with spaces, and the assertion on first.Name below expects
            // "Alpha Widgets" back, so every create also checks that the name is trimmed.
            var response = await admin.PostAsJsonAsync("api/customer", new { name = " " + name + " ", accountNumber, isActive = true });
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return (await response.Content.ReadFromJsonAsync<CustomerViewModel>())!;
        }

        [Fact]
        public async Task AdministratorCreatesListsPagesGetsSearchesUpdatesAndDeletesCustomers()
        {
            var admin = await _portal.AdminAsync();
            var first = await CreateAsync(admin, "Alpha Widgets", "CU-100");
            var second = await CreateAsync(admin, "Beta Gadgets", "CU-200");
            Assert.Equal("Alpha Widgets", first.Name);

            var all = await admin.GetFromJsonAsync<List<CustomerViewModel>>("api/customer");
            Assert.Contains(all!, c => c.Id == first.Id);
            Assert.Contains(all!, c => c.Id == second.Id);
            // The route values 1/1 are read as a page request that must return exactly one row,
            // which holds however many customers other tests have added.
            Assert.Single((await admin.GetFromJsonAsync<List<CustomerViewModel>>("api/customer/1/1"))!);
            Assert.Equal("CU-200", (await admin.GetFromJsonAsync<CustomerViewModel>($"api/customer/{second.Id}"))!.AccountNumber);

            // Search ignores case and matches part of the name, so "ALPHA wid" finds only "Alpha
            // Widgets".
            var byName = await admin.GetFromJsonAsync<List<CustomerViewModel>>("api/customer/search/ALPHA wid");
            Assert.Equal(new[] { first.Id }, byName!.Select(c => c.Id));
            // "U-20" occurs inside the account number "CU-200", so search also matches part of an
            // account number.
            var byAccount = await admin.GetFromJsonAsync<List<CustomerViewModel>>("api/customer/search/U-20");
            Assert.Equal(new[] { second.Id }, byAccount!.Select(c => c.Id));

            // The update sets isActive to false; both the returned model and a fresh GET must show
            // the new values, so the change is stored and not only echoed back.
            var update = await admin.PutAsJsonAsync($"api/customer/{first.Id}", new { id = first.Id, name = "Alpha Widgets Inc", accountNumber = "CU-101", isActive = false });
            var updated = await update.Content.ReadFromJsonAsync<CustomerViewModel>();
            Assert.Equal(("Alpha Widgets Inc", "CU-101", false), (updated!.Name, updated.AccountNumber, updated.IsActive));
            Assert.Equal("CU-101", (await admin.GetFromJsonAsync<CustomerViewModel>($"api/customer/{first.Id}"))!.AccountNumber);

            // A delete takes the account's users and the customer's download history with it.
            await _portal.AddUserAsync("cu200user", "CU-200");
            using (var db = _portal.Db())
            {
                // The row is written straight through the context so that the customer has history
                // for the delete to remove.
                db.DownloadHistories.Add(new DownloadHistory { CustomerId = second.Id, DownloadDate = DateTime.UtcNow });
                await db.SaveChangesAsync();
            }
            Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"api/customer/{second.Id}")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"api/customer/{second.Id}")).StatusCode);
            // The user tied to account CU-200 now gets BadRequest from the token endpoint with the
            // usual password, which shows the account's users went with the customer.
            Assert.Equal(HttpStatusCode.BadRequest, (await _portal.RequestTokenAsync("cu200user", PortalInstance.AdminPassword)).StatusCode);
            using (var db = _portal.Db())
            {
                Assert.False(db.DownloadHistories.Any(h => h.CustomerId == second.Id));
            }
        }

        [Fact]
        public async Task InvalidCustomerRequestsAnswerBadRequestOrNotFound()
        {
            var admin = await _portal.AdminAsync();
            var customer = await CreateAsync(admin, "Gamma Tools", "CU-300");
            await CreateAsync(admin, "Delta Tools", "CU-400");

            // Route id and body id differ by one, and the test requires this exact plain-text
            // message.
            var conflict = await admin.PutAsJsonAsync($"api/customer/{customer.Id}", new { id = customer.Id + 1, name = "x", accountNumber = "CU-300" });
            Assert.Equal(HttpStatusCode.BadRequest, conflict.StatusCode);
            Assert.Equal("Conflicting customer id in parameter and model data.", await conflict.Content.ReadAsStringAsync());

            // A name made only of spaces is rejected as empty.
            var emptyName = await admin.PostAsJsonAsync("api/customer", new { name = "  ", accountNumber = "CU-500" });
            Assert.Equal(HttpStatusCode.BadRequest, emptyName.StatusCode);
            Assert.Contains("Company name can not be empty.", await emptyName.Content.ReadAsStringAsync());

            // CU-300 already belongs to Gamma Tools, so a second create with it fails with a
            // message naming the number; the update below breaks the same rule with Delta's
            // CU-400.
            var repeated = await admin.PostAsJsonAsync("api/customer", new { name = "Copy", accountNumber = "CU-300" });
            Assert.Equal(HttpStatusCode.BadRequest, repeated.StatusCode);
            Assert.Contains("CU-300", await repeated.Content.ReadAsStringAsync());
            var repeatedByUpdate = await admin.PutAsJsonAsync($"api/customer/{customer.Id}", new { id = customer.Id, name = "Gamma", accountNumber = "CU-400" });
            Assert.Equal(HttpStatusCode.BadRequest, repeatedByUpdate.StatusCode);

            // Unknown ids answer NotFound for update and delete, while id 0 is refused as
            // BadRequest.
            Assert.Equal(HttpStatusCode.NotFound, (await admin.PutAsJsonAsync("api/customer/999999", new { id = 999999, name = "x", accountNumber = "CU-999" })).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await admin.DeleteAsync("api/customer/0")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync("api/customer/999999")).StatusCode);
        }
    }
}
