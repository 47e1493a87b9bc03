namespace WebPortal.Models
{
    /// <summary>
    /// Bound settings. String options default to empty rather than null.
    /// </summary>
    public class CustomSettings
    {
        public string UseSamlPasswordClaim { get; set; } = ""; // Use SAML password claim to forward the password to the backend service for authentication. ex use with DUO
        public bool UseApplicationFullPath { get; set; }       // Specifies if the application full path must be set in the Html5 connection string or only the executable file name
        public bool EnableAutoWindowsAuthenticationOnLocalhost { get; set; }
        public bool EnablePasswordEncryption { get; set; }     // Enable or disable password encryption
        /// <summary>
        /// The Dev values are kept as plain strings; empty means not set.
        /// </summary>
        public string DevDomain { get; set; } = "";
        public string DevUsername { get; set; } = "";
        public string DevPassword { get; set; } = "";
        public string DevTargetServerUrl { get; set; } = "";
        public string DevTargetServerHostname { get; set; } = "";
        public string DevRsaModulus { get; set; } = "";
        public string DevRsaExponent { get; set; } = "";
    }
}
