/*
 * Covers SAML sign-in and sign-out against the identity provider served by a StandIns process. For
 * each test, xUnit builds a new instance with its own StandIns and a Portal pointed at that
 * provider's metadata, then disposes both. SamlResponse gets a signed response for a user from the
 * provider's login page. Tests post it to the assertion consumer service directly or through
 * /Account/Login. They then check the session, refusal of a changed response, and single logout
 * back to the provider.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace WebPortal.Tests
{
    public class SamlTests : IDisposable
    {
        /// <summary>
        /// Field initialisers run before the constructor body, so the port is known when the
        /// metadata URL is built.
        /// </summary>
        private readonly StandIns standIns = new StandIns();
        private readonly Portal portal;

        public SamlTests()
        {
            // UseSamlPasswordClaim names the claim taken as the password, which is how p1 ends up
            // in the session.
            portal = new Portal(("Saml2__IdPMetadata", $"http://localhost:{standIns.Port}/saml/metadata"), ("CustomSettings__UseSamlPasswordClaim", "password"));
        }

        public void Dispose()
        {
            portal.Dispose();
            standIns.Dispose();
            Environment.SetEnvironmentVariable("CustomSettings__UseSamlPasswordClaim", null);
        }

        // The SAMLResponse that the stand-in identity provider signs and posts for the user.
        private async Task<string> SamlResponse(string user)
        {
            // The provider returns a form, and the hidden SAMLResponse value, once HTML-decoded,
            // is the base64 string a browser would post.
            var form = await new HttpClient().GetStringAsync($"http://127.0.0.1:{standIns.Port}/saml/login?user={Uri.EscapeDataString(user)}&password=p1");
            return WebUtility.HtmlDecode(Regex.Match(form, "name=\"SAMLResponse\" value=\"([^\"]+)\"").Groups[1].Value);
        }

        private static Task<HttpResponseMessage> Post(HttpClient client, string path, string samlResponse)
        {
            return client.PostAsync(path, new FormUrlEncodedContent(new Dictionary<string, string> { ["SAMLResponse"] = samlResponse }));
        }

        [Fact]
        public async Task AssertionConsumerServiceSignsTheUserIn()
        {
            var client = portal.Client();
            var response = await Post(client, "/SamlAuth/AssertionConsumerService", await SamlResponse("CORP\\dave"));
            Assert.Equal("/", response.Headers.Location.OriginalString);
            Assert.Contains("Welcome CORP\\dave", await client.GetStringAsync("/"));
            var session = await client.GetStringAsync("/Test/Session");
            // CORP\dave is split into Domain and Username. RememberMe is empty here, while a form
            // sign-in stores "False".
            Assert.Equal("{\"AuthSource\":\"saml2\",\"Domain\":\"CORP\",\"Username\":\"dave\",\"Password\":\"p1\",\"RememberMe\":\"\",\"Code\":\"\"}", session);
        }

        [Fact]
        public async Task LoginHandsAPostedResponseOnToTheAssertionConsumerService()
        {
            var client = portal.Client();
            var samlResponse = await SamlResponse("alice@corp.test");
            var response = await Post(client, "/Account/Login", samlResponse);
            // A 307 keeps method and body, so the same SAMLResponse is posted again to the
            // location it names.
            Assert.Equal(HttpStatusCode.TemporaryRedirect, response.StatusCode);
            await Post(client, response.Headers.Location.OriginalString, samlResponse);
            Assert.Contains("Welcome alice@corp.test", await client.GetStringAsync("/"));
        }

        [Fact]
        public async Task TamperedResponseIsRefused()
        {
            var client = portal.Client();
            var xml = Encoding.UTF8.GetString(Convert.FromBase64String(await SamlResponse("CORP\\dave")));
            // The name is changed inside the signed XML without signing it again.
            var tampered = Convert.ToBase64String(Encoding.UTF8.GetBytes(xml.Replace("CORP\\dave", "CORP\\root")));
            var response = await Post(client, "/SamlAuth/AssertionConsumerService", tampered);
            Assert.Equal("/Account/AccessDenied", response.Headers.Location.OriginalString);
            // The refused response leaves no cookie, so Home still sends the client to login.
            Assert.Equal("/Account/Login", (await client.GetAsync("/")).Headers.Location.OriginalString);
        }

        [Fact]
        public async Task LogoutGoesThroughSingleLogoutToTheIdentityProvider()
        {
            var client = portal.Client();
            await Post(client, "/SamlAuth/AssertionConsumerService", await SamlResponse("CORP\\dave"));
            var response = await client.GetAsync("/Account/Logout");
            // Logout first goes to SingleLogout, which sends a logout request to the provider and
            // empties the cookie. The provider's answer names the user it signed out.
            Assert.Equal("/SamlAuth/SingleLogout", response.Headers.Location.OriginalString);
            response = await client.GetAsync(response.Headers.Location);
            Assert.StartsWith($"http://localhost:{standIns.Port}/saml/logout?SAMLRequest=", response.Headers.Location.OriginalString);
            Assert.Contains(response.Headers.GetValues("Set-Cookie"), cookie => cookie.StartsWith(".AspNetCore.Cookies=;"));
            Assert.Equal("Signed out CORP\\dave from the identity provider.", await new HttpClient().GetStringAsync(response.Headers.Location));
            Assert.Equal("/Account/Login", (await client.GetAsync("/")).Headers.Location.OriginalString);
        }
    }
}
