/*
 * Drives the product API over HTTP as the administrator on the shared portal instance. One test
 * takes products through create, list, paging, get, search, update and delete, and the other
 * checks the answers to invalid requests. Products are made through CreateAsync. The delete step
 * writes a download history row straight through the database context, so the test can show that
 * the delete removes it. The instance is shared with other test classes, so the list check looks
 * for the new ids with Contains rather than comparing the exact contents.
 */
using System.Net;
using System.Net.Http.Json;
using Braritor.DownloadPortal.Domain;
using Braritor.DownloadPortal.ViewModels;
using Xunit;

namespace Braritor.DownloadPortal.Web.Tests
{
    [Collection("portal")]
    public class ProductTests
    {
        private readonly PortalInstance _portal;

        public ProductTests(PortalFixture fixture)
        {
            _portal = fixture.Portal;
        }

        /// <summary>
        /// Posts the code with isActive set and fails the test unless the answer is 200. It returns
        /// the product as the API sent it back, so callers see the stored code and the assigned id.
        /// </summary>
        private static async Task<ProductViewModel> CreateAsync(HttpClient admin, string code)
        {
            var response = await admin.PostAsJsonAsync("api/product", new { code, isActive = true });
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return (await response.Content.ReadFromJsonAsync<ProductViewModel>())!;
        }

        [Fact]
        public async Task AdministratorCreatesListsPagesGetsSearchesUpdatesAndDeletesProducts()
        {
            var admin = await _portal.AdminAsync();
            var first = await CreateAsync(admin, " PR-Lathe ");
            var second = await CreateAsync(admin, "PR-MILL");
            // Create trims the surrounding spaces but keeps the case, so " PR-Lathe " is stored as
            // "PR-Lathe".
            Assert.Equal("PR-Lathe", first.Code);

            var all = await admin.GetFromJsonAsync<List<ProductViewModel>>("api/product");
            Assert.Contains(all!, p => p.Id == first.Id);
            Assert.Contains(all!, p => p.Id == second.Id);
            // For these two route arguments, the paged route must return exactly one product.
            Assert.Single((await admin.GetFromJsonAsync<List<ProductViewModel>>("api/product/2/1"))!);
            Assert.Equal("PR-MILL", (await admin.GetFromJsonAsync<ProductViewModel>($"api/product/{second.Id}"))!.Code);
            // The search ignores case, since "lath" matches "PR-Lathe". It must match no other
            // product in the shared database, because the ids are compared exactly.
            var found = await admin.GetFromJsonAsync<List<ProductViewModel>>("api/product/search/lath");
            Assert.Equal(new[] { first.Id }, found!.Select(p => p.Id));

            // Unlike create, update both trims and upper-cases the code: " pr-lathe-2 " comes back
            // and is stored as "PR-LATHE-2".
            var update = await admin.PutAsJsonAsync($"api/product/{first.Id}", new { id = first.Id, code = " pr-lathe-2 ", isActive = true });
            Assert.Equal("PR-LATHE-2", (await update.Content.ReadFromJsonAsync<ProductViewModel>())!.Code);
            Assert.Equal("PR-LATHE-2", (await admin.GetFromJsonAsync<ProductViewModel>($"api/product/{first.Id}"))!.Code);

            // A delete clears the product's download history.
            using (var db = _portal.Db())
            {
                // The history row goes in through the context rather than the API, so the product
                // already has history when it is deleted.
                db.DownloadHistories.Add(new DownloadHistory { ProductId = second.Id, DownloadDate = DateTime.UtcNow });
                await db.SaveChangesAsync();
            }
            Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"api/product/{second.Id}")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"api/product/{second.Id}")).StatusCode);
            using (var db = _portal.Db())
            {
                Assert.False(db.DownloadHistories.Any(h => h.ProductId == second.Id));
            }
        }

        [Fact]
        public async Task InvalidProductRequestsAnswerBadRequest()
        {
            var admin = await _portal.AdminAsync();
            var product = await CreateAsync(admin, "PR-DRILL");
            await CreateAsync(admin, "PR-SAW");

            // The body id is the route id plus one, so the update is refused, and this message is
            // the whole response body.
            var conflict = await admin.PutAsJsonAsync($"api/product/{product.Id}", new { id = product.Id + 1, code = "PR-DRILL" });
            Assert.Equal("Conflicting product id in parameter and model data.", await conflict.Content.ReadAsStringAsync());
            var emptyCode = await admin.PostAsJsonAsync("api/product", new { code = " " });
            Assert.Contains("Product ship code can not be empty.", await emptyCode.Content.ReadAsStringAsync());
            // A new product whose code is already in use is refused.
            Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("api/product", new { code = "PR-DRILL" })).StatusCode);
            // The update upper-cases the code before it is compared with the others.
            Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync($"api/product/{product.Id}", new { id = product.Id, code = "pr-saw" })).StatusCode);
            // Id 0 is answered with 400 rather than 404.
            Assert.Equal(HttpStatusCode.BadRequest, (await admin.DeleteAsync("api/product/0")).StatusCode);
        }
    }
}
