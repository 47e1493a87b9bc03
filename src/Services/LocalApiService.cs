using log4net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Web;
using WebPortal.Common.GatewayClientApi;
using WebPortal.Common.Helpers;
using WebPortal.Common.Models;

namespace WebPortal.Services
{
    /// <summary>
    /// Client for the local service that decides which application servers a user may reach. Every
    /// call goes to the loopback address over plain HTTP, so it only reaches a service on the same
    /// machine.
    /// </summary>
    public class LocalApiService : ILocalApiService
    {
        private static readonly ILog log = LogManager.GetLogger("LocalApiService");
        private static readonly string BaseUrl = $"http://127.0.0.1:{Product.PortSvce}";
        private readonly HttpClient _httpClient;

        public LocalApiService(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        public bool TryGetServerUris(string username, out List<ServerAccessInfo> serversResponse, out string errorMessage, List<string> restrictedToServerNames = null)
        {
            serversResponse = null;
            errorMessage = string.Empty;
            string serverList = string.Empty;

            // A null restriction list sends an empty "servernames" value rather than leaving the
            // parameter out.
            if (restrictedToServerNames != null)
            {
                serverList = string.Join(';', restrictedToServerNames);
            }
            // Logged before the username check, so an empty username is still logged together with
            // the server list.
            log.Debug($"Try getting servers uris for user {username} restricted on server names {serverList}");

            if (string.IsNullOrEmpty(username))
            {
                log.Debug("Cannot get application servers uris for an empty username");
                errorMessage = "username is empty";
                return false;
            }

            // Call the server to retrieve target server uri and validate that we are authorized to access the server
            string uri = "/api/servers/choose";
            var parameters = new Dictionary<string, string>
            {
                { "username", username },
                { "servernames", serverList },
            };

            // On failure errorMessage comes from the request. A successful call with an empty body
            // also returns false, with errorMessage left empty.
            if (!TrySendGetRequest(uri, out string serversResponseString, out errorMessage, parameters))
            {
                return false;
            }

            try
            {
                // Default options match property names case-sensitively. A JSON body of "null"
                // yields null, which is handled below.
                serversResponse = JsonSerializer.Deserialize<List<ServerAccessInfo>>(serversResponseString);
            }
            catch (Exception ex)
            {
                log.Error($"An error occurred while deserializing response {serversResponseString}", ex);
                errorMessage = "Cannot deserialize received response";
                return false;
            }

            // An empty list counts as failure, so a true result always carries at least one
            // server.
            if (serversResponse == null || serversResponse.Count == 0)
            {
                log.Error("Deserialized response contains 0 servers URIs or is null");
                errorMessage = "Deserialized response is null or empty";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sends a GET request to the specified absolute URI with optional parameters.
        /// </summary>
        /// <param name="localAbsoluteUri">The absolute URI to which the request will be sent.</param>
        /// <param name="response">The response obtained from the server if the request is successful.</param>
        /// <param name="errorMessage">The error message if the request encounters any issues.</param>
        /// <param name="parameters">Optional parameters to be included in the request.</param>
        /// <returns>True if the request is successful and returns a non-empty response; otherwise, false.</returns>
        private bool TrySendGetRequest(string localAbsoluteUri, out string response, out string errorMessage, Dictionary<string, string> parameters = null)
        {
            response = string.Empty;
            errorMessage = string.Empty;

            // A null dictionary serializes as "null"; this is used only for logging.
            string parametersJson = JsonSerializer.Serialize(parameters);
            log.Debug($"Try sending get request on {localAbsoluteUri} with parameters {parametersJson}");

            try
            {
                // Thrown inside the try so an empty path is logged and returned as false like any
                // other failure.
                if (string.IsNullOrEmpty(localAbsoluteUri))
                {
                    throw new ArgumentException("uri argument is null or empty");
                }

                // Generate parameters for the request
                string parametersString = string.Empty;

                if (parameters != null)
                {
                    parametersString = GenerateGetQueryParameters(parameters);
                }

                string url = $"{BaseUrl}{localAbsoluteUri}{parametersString}";
                log.Debug($"Using url: {url}");
                // Blocks until the call finishes. A non-success status throws and ends up in the
                // catch below, leaving response empty.
                response = _httpClient.GetStringAsync(url).Result;
            }
            catch (Exception ex)
            {
                log.Error($"An error occurred while sending request {localAbsoluteUri} with parameters {parametersJson}", ex);
                errorMessage = $"Cannot send get request on {localAbsoluteUri}: {ex.Message}";
            }

            log.Debug($"URI Response: {response}");
            // Success means only a non-empty body; the HTTP status is not checked beyond what
            // GetStringAsync throws.
            return !string.IsNullOrEmpty(response);
        }

        /// <summary>
        /// Generates GET query parameters from a dictionary of parameter key-value pairs.
        /// </summary>
        /// <param name="parameters">Dictionary containing parameter key-value pairs.</param>
        /// <returns>String containing the generated query parameters.</returns>
        private static string GenerateGetQueryParameters(Dictionary<string, string> parameters)
        {
            if (parameters == null || parameters.Count == 0)
            {
                return string.Empty;
            }

            StringBuilder sb = new StringBuilder();
            sb.Append("?");

            // Only values are URL-encoded; keys are appended as given. Entries with an empty key
            // are skipped. Example: {username:"a b", servernames:"s1;s2"} gives
            // "?username=a+b&servernames=s1%3bs2". A null value gives "key=".
            foreach (KeyValuePair<string, string> parameter in parameters)
            {
                if (!string.IsNullOrEmpty(parameter.Key))
                {
                    sb.Append($"{parameter.Key}={HttpUtility.UrlEncode(parameter.Value)}&");
                }
            }

            // Remove the last '&' character if any parameter was added
            if (sb.Length > 0)
            {
                // If every key was empty, this removes the "?" itself and the result is an empty
                // string.
                sb.Remove(sb.Length - 1, 1);
            }

            return sb.ToString();
        }
    }
}
