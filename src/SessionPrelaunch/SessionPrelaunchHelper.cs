using log4net;
using Newtonsoft.Json;
using WebPortal.Common.Helpers;
using WebPortal.Common.Models;

namespace SessionPrelaunch.Common
{
    public static class SessionPrelaunchHelper
    {
        private static readonly ILog log = LogManager.GetLogger("SessionPrelaunchHelper");

        /// <summary>
        /// Saves the login for the prelaunch service, one file per user in the installation's
        /// SessionPrelaunch folder.
        /// </summary>
        public static void SaveCredentialsForSessionPrelaunch(LoginModel login)
        {
            var folder = Path.Combine(Product.InstallPath, "SessionPrelaunch");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, $"{login.Domain}.{login.Username}.json"), JsonConvert.SerializeObject(login));
            log.Debug($"Saved the session prelaunch login of {login.Domain}\\{login.Username}");
        }
    }
}
