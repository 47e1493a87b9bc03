using IniParser;
using IniParser.Model;

namespace WebPortal.Common.Helpers
{
    /// <summary>
    /// The product's settings file, AppControl.ini in the installation.
    /// </summary>
    public class AppControlIni
    {
        public IniData Data { get; }

        public AppControlIni()
        {
            Data = new FileIniDataParser().ReadFile(Path.Combine(Product.InstallPath, "AppControl.ini"));
        }
    }
}
