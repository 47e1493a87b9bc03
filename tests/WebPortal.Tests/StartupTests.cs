/*
 * Checks how the portal starts: an anonymous visit to home is sent to the login page. Start fails
 * with ApplicationException when no installation path is set, and also for the RemoteWork edition.
 * The failure surfaces when Client starts the host, wrapped in other exceptions, so the base
 * exception is checked.
 */
using System.Net;
using Xunit;

namespace WebPortal.Tests
{
    public class StartupTests
    {
        [Fact]
        public async Task PortalStartsAndSendsVisitorsToLogin()
        {
            using var portal = new Portal();
            var response = await portal.Client().GetAsync("/");
            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
            Assert.Equal("/Account/Login", response.Headers.Location.OriginalString);
        }

        [Fact]
        public void StartFailsWithoutInstallationOrForRemoteWork()
        {
            // The constructor sets InstallPath first, then this pair clears it before the host
            // reads it.
            using (var portal = new Portal(("InstallPath", null)))
            {
                Assert.IsType<ApplicationException>(Record.Exception(() => portal.Client()).GetBaseException());
            }
            using (var portal = new Portal(("Edition", "RemoteWork")))
            {
                try
                {
                    Assert.IsType<ApplicationException>(Record.Exception(() => portal.Client()).GetBaseException());
                }
                finally
                {
                    // Edition stays set in the process, so it is cleared for the portals of later
                    // tests.
                    Environment.SetEnvironmentVariable("Edition", null);
                }
            }
        }
    }
}
