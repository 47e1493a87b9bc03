// Stand-in for the WinNT provider of System.DirectoryServices: the password ages of the accounts
// in accounts.ini, in seconds as WinNT gives them.
namespace System.DirectoryServices
{
    public class DirectoryEntry : IDisposable
    {
        public PropertyCollection Properties { get; } = new PropertyCollection();

        // path: WinNT://DOMAIN/user,user
        public DirectoryEntry(string path)
        {
            var parts = path.Substring("WinNT://".Length).Split(',')[0].Split('/');
            var account = StandInAccounts.Find(parts[0], parts[1]) ?? throw new InvalidOperationException($"The user name could not be found: {path}");
            var maxAgeDays = StandInAccounts.Read()["Policy"]["MaxPasswordAgeDays"];
            Properties["PasswordAge"] = new PropertyValueCollection { Value = int.Parse(account["PasswordAgeDays"] ?? "0") * 86400 };
            Properties["MaxPasswordAge"] = new PropertyValueCollection { Value = int.Parse(maxAgeDays) * 86400 };
        }

        public void Dispose()
        {
        }
    }

    public class PropertyCollection : Dictionary<string, PropertyValueCollection>
    {
    }

    public class PropertyValueCollection
    {
        public object Value { get; set; }
    }
}
