/*
 * Checks that ILocalApiService, resolved from the portal's container, reads server lists from the
 * local service whose port is given as PortSvce. A StandIns process serves that port. Results are
 * checked while the process runs, then again once it is stopped, when the request itself fails.
 */
using Microsoft.Extensions.DependencyInjection;
using WebPortal.Services;
using Xunit;

namespace WebPortal.Tests
{
    public class LocalApiServiceTests
    {
        [Fact]
        public void ServersComeFromTheLocalService()
        {
            var standIns = new StandIns();
            // The StandIns port reaches the portal through the PortSvce variable, before the host
            // starts.
            using var portal = new Portal(("PortSvce", standIns.Port.ToString()));
            var service = portal.Services.GetRequiredService<ILocalApiService>();

            using (standIns)
            {
                Assert.True(service.TryGetServerUris("alice", out var servers, out _));
                Assert.Equal(new[] { "APP01=https://app01.corp.test:3389", "APP02=https://app02.corp.test:3389" }, servers.Select(server => $"{server.Name}={server.Uri}"));
                // The name list keeps only the named servers, here APP02.
                Assert.True(service.TryGetServerUris("alice", out servers, out _, new List<string> { "APP02" }));
                Assert.Equal("APP02", Assert.Single(servers).Name);
                Assert.False(service.TryGetServerUris("nobody", out _, out var error));
                Assert.Equal("Deserialized response is null or empty", error);
                Assert.False(service.TryGetServerUris("", out _, out error));
                Assert.Equal("username is empty", error);
            }

            // After StandIns is disposed, the request fails and the error names the endpoint
            // called.
            Assert.False(service.TryGetServerUris("alice", out _, out var stopped));
            Assert.StartsWith("Cannot send get request on /api/servers/choose", stopped);
        }
    }
}
