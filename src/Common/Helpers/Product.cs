/*
 * Reads the product's identity and paths, each from the HKLM key written by setup on every access;
 * the name and the assembly version are the exceptions.
 */
using Microsoft.Win32;

namespace WebPortal.Common.Helpers
{
    /// <summary>
    /// The installed product, as registered by its setup.
    /// </summary>
    public static class Product
    {
        private const string RegistryKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\RemoteAccess";

        public static string Name => "Remote Access";

        public static string Version => typeof(Product).Assembly.GetName().Version?.ToString();

        public static string InstallPath => Registry.GetValue(RegistryKey, "InstallPath", null) as string;

        /// <summary>
        /// When the key exists but has no PortSvce value, this gives an empty string rather than
        /// null.
        /// </summary>
        public static string PortSvce => Registry.GetValue(RegistryKey, "PortSvce", "")?.ToString();

        /// <summary>
        /// A missing InstallPath gives the relative path Clients\www rather than failing in
        /// Path.Combine.
        /// </summary>
        public static string WebRootPath => Path.Combine(InstallPath ?? "", "Clients", "www");

        public static bool IsRemoteWork()
        {
            return "RemoteWork".Equals(Registry.GetValue(RegistryKey, "Edition", "") as string, StringComparison.OrdinalIgnoreCase);
        }
    }
}
