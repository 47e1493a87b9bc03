/*
 * Reads the [TwoFactor] section of AppControl.ini once per instance. It answers whether two-factor
 * sign-in is on, whether users with no second factor may still sign in, and whether a login is in
 * Users.
 */
using IniParser.Model;
using WebPortal.Common.Helpers;

namespace WebPortal.Common.Settings
{
    public enum EnabledStatus
    {
        Enabled,
        NotConfigured,
        Timeout
    }

    /// <summary>
    /// The [TwoFactor] settings of AppControl.ini; Users lists the DOMAIN\user logins configured
    /// for a second factor, separated by ';'.
    /// </summary>
    public class TwoFactorSettings
    {
        private readonly KeyDataCollection section = new AppControlIni().Data["TwoFactor"];

        public bool IsEnabled()
        {
            return "true".Equals(section["Enabled"], StringComparison.OrdinalIgnoreCase);
        }

        public bool GetAllowNotConfiguredUsers()
        {
            return "true".Equals(section["AllowNotConfiguredUsers"], StringComparison.OrdinalIgnoreCase);
        }

        public EnabledStatus GetEnabledStatus(string domainLogin)
        {
            // With TrimEntries, "A\x; B\y" matches B\y. An absent Users key gives one empty entry,
            // so only an empty login matches.
            var users = (section["Users"] ?? "").Split(';', StringSplitOptions.TrimEntries);
            return users.Contains(domainLogin, StringComparer.OrdinalIgnoreCase) ? EnabledStatus.Enabled : EnabledStatus.NotConfigured;
        }
    }
}
