/*
 * Covers sign-in through the token endpoint. The tests check the discovery document's issuer, the
 * claims in the administrator's token, 401 and 403 on administration routes, the invalid_grant
 * answer to a wrong password, and the lockout on the Tuned instance. Users other than admin are
 * added through the instance's AddUserAsync before tokens are requested for them.
 */
using System.Net;
using System.Text.Json;
using Xunit;

namespace Braritor.DownloadPortal.Web.Tests
{
    [Collection("portal")]
    public class SignInTests
    {
        private readonly PortalFixture _fixture;
        private readonly PortalInstance _portal;

        public SignInTests(PortalFixture fixture)
        {
            _fixture = fixture;
            _portal = fixture.Portal;
        }

        [Fact]
        public async Task AdministratorSignsInWithThePasswordGrant()
        {
            var discovery = JsonDocument.Parse(await _portal.Client().GetStringAsync(".well-known/openid-configuration")).RootElement;
            // The issuer must equal the instance's base address exactly.
            Assert.Equal(_portal.BaseUrl, discovery.GetProperty("issuer").GetString());

            // The second dot-separated part of the token is the base64url JSON payload, which
            // holds the claims.
            var claims = JsonDocument.Parse(PortalInstance.FromBase64Url((await _portal.TokenAsync()).Split('.')[1])).RootElement;
            Assert.Equal("admin", claims.GetProperty("name").GetString());
            Assert.Equal("administrator", claims.GetProperty("role").GetString());
            Assert.False(string.IsNullOrEmpty(claims.GetProperty("sub").GetString()));
            Assert.Equal(4, claims.GetProperty("permission").GetArrayLength());
            Assert.Equal(HttpStatusCode.OK, (await (await _portal.AdminAsync()).GetAsync("api/customer")).StatusCode);
        }

        [Fact]
        public async Task OnlyAdministratorsReachAdministrationAndWrongPasswordsAreRefused()
        {
            // A request without a token is answered with 401.
            Assert.Equal(HttpStatusCode.Unauthorized, (await _portal.Client().GetAsync("api/customer")).StatusCode);
            await _portal.AddUserAsync("roleuser", "ROLE-1");
            // This user is signed in but is not an administrator, so administration routes answer
            // 403 rather than 401.
            var customer = _portal.Client(await _portal.TokenAsync("roleuser"));
            Assert.Equal(HttpStatusCode.Forbidden, (await customer.GetAsync("api/customer")).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await customer.GetAsync("api/downloadhistory/1")).StatusCode);

            var wrong = await _portal.RequestTokenAsync("admin", "wrong");
            // A wrong password gets the OAuth error code invalid_grant in the body.
            Assert.Contains("invalid_grant", await wrong.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task LockoutMaxAttemptsWrongPasswordsInARowLockTheAccountOut()
        {
            var tuned = _fixture.Tuned;
            // The test signs this user in with PortalInstance.AdminPassword, so that is taken to
            // be the user's password.
            await tuned.AddUserAsync("lockuser", null);
            // A success in between starts the count again.
            await tuned.RequestTokenAsync("lockuser", "wrong");
            Assert.Equal(HttpStatusCode.OK, (await tuned.RequestTokenAsync("lockuser", PortalInstance.AdminPassword)).StatusCode);

            await tuned.RequestTokenAsync("lockuser", "wrong");
            await tuned.RequestTokenAsync("lockuser", "wrong");
            // After two wrong passwords in a row, even the right password is refused with 400,
            // while one failure followed by a success was not.
            Assert.Equal(HttpStatusCode.BadRequest, (await tuned.RequestTokenAsync("lockuser", PortalInstance.AdminPassword)).StatusCode);
        }
    }
}
