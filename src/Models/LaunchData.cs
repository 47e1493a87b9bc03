/*
 * Holds a target server URL and a connection string, which Newtonsoft.Json writes as
 * targetServerUrl and connectionString.
 */
using Newtonsoft.Json;

namespace WebPortal.Models
{
    public class LaunchData
    {
        [JsonProperty("targetServerUrl")]
        public string TargetServerUrl { get; set; }

        [JsonProperty("connectionString")]
        public string ConnectionString { get; set; }
    }
}
