/*
 * Reads the [WebPortal] section of AppControl.ini once, when constructed, so the instance does not
 * see later changes to the file.
 */
using IniParser.Model;
using WebPortal.Common.Helpers;

namespace WebPortal.Common.Models
{
    /// <summary>
    /// The [WebPortal] settings of AppControl.ini.
    /// </summary>
    public class ReadOnlyWebPortalSettings
    {
        private readonly KeyDataCollection section = new AppControlIni().Data["WebPortal"];

        public string Theme => section["Theme"];

        /// <summary>
        /// This is never null: a missing key gives a new KeyData of that name.
        /// </summary>
        public KeyData IsWebCredentials => section.GetKeyData("IsWebCredentials") ?? new KeyData("IsWebCredentials");
    }
}
