/*
 * Drives the account flows of the real portal over HTTP, from form and automatic sign-in through
 * refusals, password expiry and sign-out. Each test builds its own Portal and may change that
 * portal's copied settings with Set. Its clients do not follow redirects, so each test asserts the
 * redirect target itself. Failed sign-ins are counted in the event log file, which keeps growing
 * from run to run. For that reason the tests compare a count taken before and after an attempt,
 * never a fixed number.
 */
using System.Net;
using System.Text.Json;
using Xunit;

namespace WebPortal.Tests
{
    public class AccountTests
    {
        /// <summary>
        /// This is the same path that EventLog.WriteEntry appends to. The portal runs inside this
        /// process, so both sides share AppContext.BaseDirectory.
        /// </summary>
        private static readonly string EventLog = Path.Combine(AppContext.BaseDirectory, "eventlog.txt");

        /// <summary>
        /// The field names carry the "Login." prefix that the login form binds to. With the default
        /// empty domain, alice is greeted as the machine name's account, as the Home test below
        /// shows.
        /// </summary>
        private static Task<HttpResponseMessage> SignIn(HttpClient client, string username, string password, string domain = "")
        {
            return client.PostAsync("/Account/Login", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["Login.Domain"] = domain, ["Login.Username"] = username, ["Login.Password"] = password,
            }));
        }

        /// <summary>
        /// Each log line ends with the entry's message, so EndsWith tells CORP\dave from the
        /// machine's bob. The file does not exist until the first entry is written, and until then
        /// the count is 0.
        /// </summary>
        private static int FailureAudits(string domainLogin)
        {
            return File.Exists(EventLog) ? File.ReadLines(EventLog).Count(line => line.Contains("FailureAudit") && line.EndsWith(domainLogin)) : 0;
        }

        [Fact]
        public async Task LoginPageShowsTheFormOnlyForTheCreativeTheme()
        {
            using var portal = new Portal();
            var client = portal.Client();
            Assert.Contains("name=\"Login.Username\"", await client.GetStringAsync("/Account/Login"));

            // The client's cookie container keeps the sign-in cookie, so the next GET of the login
            // page is sent home instead of showing the form.
            await SignIn(client, "alice", "alice-pass");
            Assert.Equal("/", (await client.GetAsync("/Account/Login")).Headers.Location.OriginalString);

            // A fresh client, without the cookie, sees the Classic theme refuse the login page.
            // The old client then fetches the error page it points to.
            portal.Set("WebPortal", "Theme", "Classic");
            var response = await portal.Client().GetAsync("/Account/Login");
            Assert.Equal("/Error/Home/400", response.Headers.Location.OriginalString);
            Assert.Contains("Bad request", await client.GetStringAsync(response.Headers.Location));
        }

        [Fact]
        public async Task FormSignInFillsTheSessionAndHomeShowsTheUser()
        {
            using var portal = new Portal();
            var client = portal.Client();
            var response = await SignIn(client, "alice", "alice-pass");
            Assert.Equal("/", response.Headers.Location.OriginalString);
            // The cookie scheme's cookie is set on the redirect itself, which is why the same
            // client is already signed in for Home.
            Assert.Contains(response.Headers.GetValues("Set-Cookie"), cookie => cookie.StartsWith(".AspNetCore.Cookies="));

            Assert.Contains($"Welcome {Environment.MachineName}\\alice", await client.GetStringAsync("/"));
            // SessionController in Portal.cs returns every session key as a string. The whole
            // dictionary is compared, so an extra or missing key fails the test.
            var session = JsonSerializer.Deserialize<Dictionary<string, string>>(await client.GetStringAsync("/Test/Session"));
            Assert.Equal(new Dictionary<string, string>
            {
                ["AuthSource"] = "Cookies", ["Domain"] = Environment.MachineName, ["Username"] = "alice",
                ["Password"] = "alice-pass", ["RememberMe"] = "False", ["Code"] = "",
            }, session);
        }

        [Fact]
        public async Task WrongPasswordIsAuditedAndAnEmptyUsernameIsAskedForAgain()
        {
            using var portal = new Portal();
            // The count is taken first because the log file holds entries from earlier runs.
            var audits = FailureAudits("CORP\\dave");
            var response = await SignIn(portal.Client(), "dave", "bad", "CORP");
            Assert.Contains("Invalid username or password.", await response.Content.ReadAsStringAsync());
            Assert.Equal(audits + 1, FailureAudits("CORP\\dave"));

            // The empty username fails model validation, so the form comes back with 200 and the
            // field message.
            response = await SignIn(portal.Client(), "", "x");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains("The Username field is required.", await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task AdministratorsAreRefusedWhileNoWebForAdmin()
        {
            using var portal = new Portal();
            // With noweb4admin on, correct credentials for bob are refused with their own message.
            var refused = await SignIn(portal.Client(), "bob", "bob-pass");
            Assert.Contains("Administrators cannot sign in from the web portal.", await refused.Content.ReadAsStringAsync());

            // A wrong password for the same administrator gets the ordinary message and is audited
            // like any failed sign-in.
            var audits = FailureAudits($"{Environment.MachineName}\\bob");
            var wrong = await SignIn(portal.Client(), "bob", "bad");
            Assert.Contains("Invalid username or password.", await wrong.Content.ReadAsStringAsync());
            Assert.Equal(audits + 1, FailureAudits($"{Environment.MachineName}\\bob"));

            portal.Set("Security", "noweb4admin", "no");
            Assert.Equal(HttpStatusCode.Redirect, (await SignIn(portal.Client(), "bob", "bob-pass")).StatusCode);
        }

        [Fact]
        public async Task WebCredentialsSignInAsTheWindowsAccountTheyName()
        {
            using var portal = new Portal();
            // Before web credentials are switched on, webdave is not accepted and the form comes
            // back with 200.
            Assert.Equal(HttpStatusCode.OK, (await SignIn(portal.Client(), "webdave", "web-pass")).StatusCode);

            portal.Set("WebPortal", "IsWebCredentials", "true");
            Assert.Equal(HttpStatusCode.OK, (await SignIn(portal.Client(), "webdave", "bad")).StatusCode);
            Assert.Equal(HttpStatusCode.Redirect, (await SignIn(portal.Client(), "webdave", "web-pass")).StatusCode);
            // This validates the same credentials without HTTP, to show which account they stand
            // for: DomainLogin is the Windows account CORP\dave, not the web name.
            var helper = new Common.Helpers.CredentialHelper(Environment.MachineName, "webdave", "web-pass", true);
            var isAdmin = false;
            Assert.True(helper.ValidateCredentials(ref isAdmin));
            Assert.Equal("CORP\\dave", helper.DomainLogin);
        }

        [Fact]
        public async Task SessionPrelaunchSavesTheLoginOnlyWhenEnabled()
        {
            using var portal = new Portal();
            // The saved login is named after the domain and user, in a SessionPrelaunch folder of
            // the test's own installation copy.
            var saved = Path.Combine(portal.InstallPath, "SessionPrelaunch", $"{Environment.MachineName}.alice.json");
            await SignIn(portal.Client(), "alice", "alice-pass");
            // The save is not part of the response, so the test waits before it asserts the file
            // is absent.
            await Task.Delay(500);
            Assert.False(File.Exists(saved));

            portal.Set("SessionPrelaunch", "Enabled", "true");
            await SignIn(portal.Client(), "alice", "alice-pass");
            // The test polls up to 50 times, 100 ms apart (about five seconds), for the file
            // written after the response.
            for (var i = 0; i < 50 && !File.Exists(saved); i++)
            {
                await Task.Delay(100);
            }
            Assert.Contains("\"Username\":\"alice\"", File.ReadAllText(saved));
        }

        [Fact]
        public async Task TwoFactorLicenceCheckRefusesSoTheUserIsSignedInWithoutCode()
        {
            using var portal = new Portal();
            portal.Set("TwoFactor", "Enabled", "true");
            portal.Set("TwoFactor", "Users", $"{Environment.MachineName}\\alice");
            var response = await SignIn(portal.Client(), "alice", "alice-pass");
            // Two-factor is on for alice, yet the redirect goes straight home with no code step.
            Assert.Equal("/", response.Headers.Location.OriginalString);
        }

        [Fact]
        public async Task HomeShowsThePasswordExpiry()
        {
            using var portal = new Portal();
            var client = portal.Client();
            // All three sign-ins use one client, and each replaces the cookie, so each Home page
            // shows the last user. The expiry text comes from the password ages and the maximum
            // age that DirectoryEntry reports in seconds.
            await SignIn(client, "carol", "carol-pass");
            Assert.Contains("Your password expires in 3 days.", await client.GetStringAsync("/"));
            await SignIn(client, "erin", "erin-pass");
            Assert.Contains("Your password has expired.", await client.GetStringAsync("/"));
            await SignIn(client, "alice", "alice-pass");
            Assert.DoesNotContain("Your password", await client.GetStringAsync("/"));
        }

        [Fact]
        public async Task AutoLoginSignsInOrAsksForTheUsername()
        {
            using var portal = new Portal();
            var client = portal.Client();
            // AutoLogin binds plain Username and Password fields, without the Login. prefix.
            var response = await client.PostAsync("/Account/AutoLogin", new FormUrlEncodedContent(new Dictionary<string, string> { ["Username"] = "alice", ["Password"] = "alice-pass" }));
            Assert.Equal("/", response.Headers.Location.OriginalString);
            Assert.Contains("alice", await client.GetStringAsync("/"));

            response = await client.PostAsync("/Account/AutoLogin", new FormUrlEncodedContent(new Dictionary<string, string> { ["Password"] = "alice-pass" }));
            Assert.Contains("The Username field is required.", await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task LogoutRemovesTheCookieAndAccessDeniedIsAnonymous()
        {
            using var portal = new Portal();
            var client = portal.Client();
            await SignIn(client, "alice", "alice-pass");
            var response = await client.GetAsync("/Account/Logout");
            Assert.Contains("You are signed out", await response.Content.ReadAsStringAsync());
            // The cookie comes back emptied, and afterwards Home redirects to login and the
            // session is empty ("{}").
            Assert.Contains(response.Headers.GetValues("Set-Cookie"), cookie => cookie.StartsWith(".AspNetCore.Cookies=;"));
            Assert.Equal("/Account/Login", (await client.GetAsync("/")).Headers.Location.OriginalString);
            Assert.Equal("{}", await client.GetStringAsync("/Test/Session"));

            // A new client with no cookie still gets the page, so AccessDenied needs no sign-in.
            Assert.Contains("Access denied", await portal.Client().GetStringAsync("/Account/AccessDenied"));
        }
    }
}
