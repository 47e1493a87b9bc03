using IniParser;
using WebPortal.Common.Helpers;

namespace WebPortal.Common.Langs
{
    public static class Lang
    {
        /// <summary>
        /// The text of key in section group of the installation's language file; the key itself
        /// when it has none.
        /// </summary>
        public static string Translate(string group, string key)
        {
            var texts = new FileIniDataParser().ReadFile(Path.Combine(Product.InstallPath, "Lang", "en.ini"));
            return texts[group]?[key] ?? key;
        }
    }
}
