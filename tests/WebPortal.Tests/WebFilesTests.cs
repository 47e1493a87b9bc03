/*
 * Tests drive a portal through its HTTP client: static files under several paths load without
 * logging in, and login URLs are redirected without their return-URL parameter. Responses carry
 * security headers, and an HTML5 connection string decodes to a script of window assignments. Each
 * test builds and disposes its own Portal.
 */
using System.Net;
using System.Text;
using System.Web;
using WebPortal.Models;
using Xunit;

namespace WebPortal.Tests
{
    public class WebFilesTests
    {
        [Fact]
        public async Task WebRootFilesAreServedAnonymously()
        {
            using var portal = new Portal();
            var client = portal.Client();
            Assert.Contains("Remote Access web client", await client.GetStringAsync("/index.html"));
            Assert.Contains("Remote Access web client", await client.GetStringAsync("/www/index.html"));
            Assert.Contains("client download", await client.GetStringAsync("/software/readme.txt"));
        }

        [Fact]
        public async Task ReturnUrlIsRemovedAndCustomHeadersAreAdded()
        {
            using var portal = new Portal();
            var client = portal.Client();
            // The parameter is matched in any case, and other parameters such as a=1 stay in the
            // redirect target.
            Assert.Equal("/Account/Login?a=1", (await client.GetAsync("/Account/Login?returnurl=%2FHome&a=1")).Headers.Location.OriginalString);
            Assert.Equal("/Account/Login", (await client.GetAsync("/Account/Login?ReturnUrl=%2FHome")).Headers.Location.OriginalString);

            var page = await client.GetAsync("/Account/Login?a=1");
            Assert.Equal(HttpStatusCode.OK, page.StatusCode);
            Assert.Equal("nosniff", page.Headers.GetValues("X-Content-Type-Options").Single());
            Assert.Equal("SAMEORIGIN", page.Headers.GetValues("X-Frame-Options").Single());
        }

        /// <summary>
        /// Undoes the string's layers in reverse: '_' becomes '=' to restore Base64 padding, then
        /// the bytes are read as UTF-8 and the text is URL-decoded.
        /// </summary>
        private static string Decode(string connection)
        {
            return HttpUtility.UrlDecode(Encoding.UTF8.GetString(Convert.FromBase64String(connection.Replace('_', '='))));
        }

        [Fact]
        public void Html5ConnectionStringDecodesToTheScript()
        {
            var connection = new Html5ConnectionString
            {
                Domain = "CORP", Username = "dave", Password = "p' w", Server = "app01", Port = 3390, ApplicationName = "Notes",
                ApplicationPath = "C:\\Apps", ApplicationStartup = "notes.exe", ApplicationCmdLine = "/open \"a b\"",
            };
            var script = Decode(connection.Get(false));
            Assert.Matches(@"^window\.randomnum='\d{1,3}';window\.domain='CORP';window\.user='dave';window\.pass='p\\u0027 w';window\.code='';window\.server='app01';window\.port='3390';window\.webport='3389';window\.lang='as_browser';window\.cmdline='C:\\Apps\|notes\.exe\|/open ""a b""\\""';document\.title='Notes';$", script);
            var again = Decode(connection.Get(false));
            // The text before the first ';' holds randomnum, which can differ between calls, so
            // only the rest must match.
            Assert.Equal(script.Substring(script.IndexOf(';')), again.Substring(again.IndexOf(';')));

            var encrypted = Decode(connection.Get(true));
            // With true, the credential values gain a "[-1" prefix.
            Assert.Contains("window.domain='[-1CORP';window.user='[-1dave';window.pass='[-1p\\u0027 w';window.code=''", encrypted);
        }
    }
}
