/*
 * Reads whether session prelaunch is on. Each call parses AppControl.ini again, and only "true" in
 * any letter case counts.
 */
using WebPortal.Common.Helpers;

namespace SessionPrelaunch.Common
{
    public static class SessionPrelaunchSettings
    {
        /// <summary>
        /// [SessionPrelaunch] Enabled of AppControl.ini.
        /// </summary>
        public static bool IsEnabled()
        {
            return "true".Equals(new AppControlIni().Data["SessionPrelaunch"]["Enabled"], StringComparison.OrdinalIgnoreCase);
        }
    }
}
