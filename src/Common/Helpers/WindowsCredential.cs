namespace WebPortal.Common.Helpers
{
    public static class WindowsCredential
    {
        /// <summary>
        /// Splits a signed-in name, DOMAIN\user or user@REALM. A Windows sign-in carries no
        /// password, so it is empty.
        /// </summary>
        public static void Read(string name, out string domain, out string username, out string password)
        {
            name ??= "";
            var separator = name.IndexOf('\\');
            var at = name.LastIndexOf('@');
            domain = separator >= 0 ? name.Substring(0, separator) : at >= 0 ? name.Substring(at + 1) : "";
            username = separator >= 0 ? name.Substring(separator + 1) : at >= 0 ? name.Substring(0, at) : name;
            password = "";
        }
    }
}
