/*
 * Checks, on the fixture's Tuned instance, that its settings take effect: the path base, request
 * logging, the signing certificate for tokens and data-protection keys, the developer exception
 * page and the database health check. Log, SigningCertificate and KeyFolder come from the shared
 * fixture. The database test cuts the tuned database off from the server side and reopens it in a
 * finally block, so later tests using the same instance can still reach it.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Npgsql;
using Xunit;

namespace Braritor.DownloadPortal.Web.Tests
{
    /// <summary>
    /// The settings that Program.cs reads, on the program started with all of them.
    /// </summary>
    [Collection("portal")]
    public class SettingsTests
    {
        private readonly PortalFixture _fixture;
        private readonly PortalInstance _tuned;

        public SettingsTests(PortalFixture fixture)
        {
            _fixture = fixture;
            _tuned = fixture.Tuned;
        }

        [Fact]
        public async Task ApplicationBaseServesEverythingUnderItsPrefix()
        {
            // Because BaseUrl ends with /portal, relative paths such as "api/customer" and the
            // fallback page "some/page" are requested under that prefix.
            Assert.EndsWith("/portal", _tuned.BaseUrl);
            var admin = await _tuned.AdminAsync();
            Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync("api/customer")).StatusCode);
            Assert.Contains("Download Portal", await admin.GetStringAsync("some/page"));
            Assert.Contains("swagger-ui", await admin.GetStringAsync("swagger/index.html"));
        }

        [Fact]
        public async Task MonitorRemoteIPAndHttpLoggingLogEachRequest()
        {
            var admin = await _tuned.AdminAsync();
            await admin.GetAsync("api/product");
            var log = _fixture.Log;
            // One request must produce both the remote-IP line, with status and user name, and the
            // HTTP logging entries that show PathBase and Path separately.
            Assert.Contains("Remote IP: 127.0.0.1, Status: OK by admin (", log);
            Assert.Contains("PathBase: /portal", log);
            Assert.Contains("Path: /api/product", log);
        }

        [Fact]
        public async Task TokensAndDataProtectionKeysUseTheConfiguredCertificate()
        {
            // A JWT has three dot-separated parts. The signature in the third covers the ASCII
            // text "header.payload" and is checked as RS256 (SHA-256 with PKCS#1 v1.5 padding)
            // against the certificate's public key.
            var parts = (await _tuned.TokenAsync()).Split('.');
            var signature = PortalInstance.FromBase64Url(parts[2]);
            var publicKey = _fixture.SigningCertificate.GetRSAPublicKey()!;
            Assert.True(publicKey.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

            // Exactly one key file must exist, and its XML must carry an encryptedSecret element,
            // showing that the key was stored encrypted.
            var key = Assert.Single(Directory.GetFiles(_fixture.KeyFolder, "key-*.xml"));
            Assert.Contains("encryptedSecret", File.ReadAllText(key));
        }

        [Fact]
        public async Task DevelopmentShowsTheDeveloperExceptionPage()
        {
            // On this instance the exception's own message reaches the 500 response body.
            var thrown = await (await _tuned.AdminAsync()).GetAsync("api/customer/throw");
            Assert.Equal(HttpStatusCode.InternalServerError, thrown.StatusCode);
            Assert.Contains("This is a test exception", await thrown.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task DatabaseCheckIsUnhealthyWhileTheDatabaseIsUnreachable()
        {
            using var postgres = new NpgsqlConnection("Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres;Database=postgres");
            postgres.Open();
            // First new connections to the tuned database are refused, then its open sessions are
            // ended, so the health check cannot reach it at all.
            new NpgsqlCommand("ALTER DATABASE downloadportal_tuned ALLOW_CONNECTIONS false", postgres).ExecuteNonQuery();
            var terminate = new NpgsqlCommand("SELECT pg_terminate_backend(pid) FROM pg_stat_activity WHERE datname = @database", postgres);
            terminate.Parameters.AddWithValue("database", "downloadportal_tuned");
            terminate.ExecuteNonQuery();
            try
            {
                // The health endpoint answers without a token.
                var response = await _tuned.Client().GetAsync("healthcheckzy");
                Assert.Equal(HttpStatusCode.ServiceUnavailable, response.StatusCode);
                // The JSON report must show the database entry as Unhealthy with its "database"
                // tag, and the whole answer as 503.
                Assert.Contains("\"database\":{\"data\":{},\"description\"", await response.Content.ReadAsStringAsync());
                Assert.Contains("\"status\":\"Unhealthy\",\"tags\":[\"database\"]", await response.Content.ReadAsStringAsync());
            }
            finally
            {
                // This runs even when an assertion fails, so the database is reachable again for
                // the other tests.
                new NpgsqlCommand("ALTER DATABASE downloadportal_tuned ALLOW_CONNECTIONS true", postgres).ExecuteNonQuery();
                // The program runs in this process: its pooled connections were terminated.
                NpgsqlConnection.ClearAllPools();
            }
        }
    }
}
