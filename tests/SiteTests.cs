/*
 * Checks site-wide behaviour on the default portal instance: the two health endpoints, the Swagger
 * UI and document with per-operation security, the generic error page, and the fallback to
 * index.html for unknown non-API paths. Compare DevelopmentShowsTheDeveloperExceptionPage in
 * SettingsTests: here the exception text must stay hidden.
 */
using System.Net;
using System.Text.Json;
using Xunit;

namespace Braritor.DownloadPortal.Web.Tests
{
    [Collection("portal")]
    public class SiteTests
    {
        private readonly PortalInstance _portal;

        public SiteTests(PortalFixture fixture)
        {
            _portal = fixture.Portal;
        }

        [Fact]
        public async Task HealthChecksReportTheDatabaseAndTheApi()
        {
            var client = _portal.Client();
            // The API health route returns the server's current time as a JSON date. It must be
            // within one minute of the test's clock in either direction.
            var now = JsonSerializer.Deserialize<DateTime>(await client.GetStringAsync("api/healthcheckzy"));
            Assert.True((DateTime.UtcNow - now).Duration() < TimeSpan.FromMinutes(1));

            // The health report lists one entry per check, named "database" and "downloadApi".
            var report = JsonDocument.Parse(await client.GetStringAsync("healthcheckzy")).RootElement.GetProperty("entries");
            Assert.Equal("Healthy", report.GetProperty("database").GetProperty("status").GetString());
            Assert.Equal("Healthy", report.GetProperty("downloadApi").GetProperty("status").GetString());
        }

        [Fact]
        public async Task SwaggerDocumentsEveryOperationWithItsSecurity()
        {
            var client = _portal.Client();
            Assert.Contains("swagger-ui", await client.GetStringAsync("swagger/index.html"));

            var document = JsonDocument.Parse(await client.GetStringAsync("swagger/v1/swagger.json")).RootElement;
            // Flattens each path's methods into (path, operation) pairs, so 31 counts operations
            // rather than paths.
            var operations = document.GetProperty("paths").EnumerateObject().SelectMany(p => p.Value.EnumerateObject().Select(o => (path: p.Name, operation: o.Value))).ToList();
            Assert.Equal(31, operations.Count);
            foreach (var (path, operation) in operations)
            {
                var secured = operation.TryGetProperty("security", out var security);
                // Every operation except /api/healthcheckzy must carry a security requirement.
                Assert.Equal(path != "/api/healthcheckzy", secured);
                if (secured)
                {
                    // Secured operations must require the downloadportal_api scope under the
                    // oauth2 scheme and must document both 401 and 403.
                    Assert.Equal("downloadportal_api", security[0].GetProperty("oauth2")[0].GetString());
                    Assert.True(operation.GetProperty("responses").TryGetProperty("401", out _));
                    Assert.True(operation.GetProperty("responses").TryGetProperty("403", out _));
                }
            }
            var password = document.GetProperty("components").GetProperty("securitySchemes").GetProperty("oauth2").GetProperty("flows").GetProperty("password");
            // The password flow must point at the token endpoint used by the sign-in tests.
            Assert.Equal("/connect/token", password.GetProperty("tokenUrl").GetString());
        }

        [Fact]
        public async Task ErrorsShowTheErrorPageAndUnknownPathsFallBack()
        {
            var thrown = await (await _portal.AdminAsync()).GetAsync("api/customer/throw");
            Assert.Equal(HttpStatusCode.InternalServerError, thrown.StatusCode);
            var page = await thrown.Content.ReadAsStringAsync();
            // Only the generic page and a request id are shown, never the exception message.
            Assert.Contains("An error occurred while processing your request.", page);
            Assert.Contains("Request ID:", page);
            Assert.DoesNotContain("This is a test exception", page);

            var client = _portal.Client();
            // Unknown paths under api get 404. Any other unknown path gets back the exact contents
            // of src/wwwroot/index.html, read relative to the test's working directory.
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("api/nothing")).StatusCode);
            Assert.Equal(await File.ReadAllTextAsync("../../../../../src/wwwroot/index.html"), await client.GetStringAsync("some/page"));
        }
    }
}
