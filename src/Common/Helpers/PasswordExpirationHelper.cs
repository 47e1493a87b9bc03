using System.DirectoryServices;
using log4net;

namespace WebPortal.Common.Helpers
{
    public static class PasswordExpirationHelper
    {
        private static readonly ILog log = LogManager.GetLogger("PasswordExpirationHelper");
        private const int AlertPeriodDays = 14;

        /// <summary>
        /// days is what is left of the password's life, 0 or less once expired; true when that is
        /// within the alert period.
        /// </summary>
        public static bool DisplayPasswordExpirationAlert(string domain, string login, ref int days)
        {
            try
            {
                using var user = new DirectoryEntry($"WinNT://{domain}/{login},user");
                var passwordAge = Convert.ToInt64(user.Properties["PasswordAge"].Value);
                var maxPasswordAge = Convert.ToInt64(user.Properties["MaxPasswordAge"].Value);
                days = (int)((maxPasswordAge - passwordAge) / 86400);
                return days <= AlertPeriodDays;
            }
            catch (Exception ex)
            {
                log.Error($"Cannot read the password age of {domain}\\{login}", ex);
                return false;
            }
        }
    }
}
