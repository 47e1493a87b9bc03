/*
 * A try-style lookup of the servers a user may reach, optionally narrowed to given server names.
 */
using WebPortal.Common.GatewayClientApi;

namespace WebPortal.Services
{
    public interface ILocalApiService
    {
        bool TryGetServerUris(string username, out List<ServerAccessInfo> serversResponse, out string errorMessage, List<string> restrictedToServerNames = null);
    }
}
