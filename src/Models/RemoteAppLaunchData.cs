/*
 * Pairs a remote app id and URL, written as remoteAppId and remoteAppUrl; the id starts empty.
 */
using Newtonsoft.Json;

namespace WebPortal.Models
{
    public class RemoteAppLaunchData
    {
        [JsonProperty("remoteAppId")]
        public string Id { get; set; } = "";

        [JsonProperty("remoteAppUrl")]
        public string RemoteAppUrl { get; set; }
    }
}
