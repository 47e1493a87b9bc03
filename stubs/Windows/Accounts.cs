// Stand-in for the accounts of this machine and of its domain, read from accounts.ini beside the
// built portal: [user] is a local account, [DOMAIN\user] a domain account, [Policy] and [Domain]
// hold the password policy and the domain this machine has joined.
using IniParser;
using IniParser.Model;

namespace System.DirectoryServices
{
    internal static class StandInAccounts
    {
        public static IniData Read()
        {
            var parser = new FileIniDataParser();
            parser.Parser.Configuration.CaseInsensitive = true;
            return parser.ReadFile(Path.Combine(AppContext.BaseDirectory, "accounts.ini"));
        }

        // Accounts of this machine stand under their name alone, domain accounts under DOMAIN\name.
        public static KeyDataCollection Find(string domain, string name)
        {
            var isLocal = string.IsNullOrEmpty(domain) || domain.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase);
            var key = isLocal ? name : domain + @"\" + name;
            var data = Read();
            return data.Sections.ContainsSection(key) ? data[key] : null;
        }
    }
}
