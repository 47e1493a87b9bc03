// Stand-in for System.DirectoryServices.AccountManagement: credentials and groups of the accounts
// in accounts.ini (see Accounts.cs).
namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Machine,
        Domain
    }

    public enum IdentityType
    {
        SamAccountName
    }

    public class PrincipalContext : IDisposable
    {
        internal string Name { get; }

        public PrincipalContext(ContextType contextType, string name = null)
        {
            // A Domain context with no name keeps a null name here; the real class uses the
            // computer's domain.
            Name = contextType == ContextType.Machine ? Environment.MachineName : name;
        }

        public bool ValidateCredentials(string userName, string password)
        {
            var account = StandInAccounts.Find(Name, userName);
            return account != null && account["Password"] == password;
        }

        public void Dispose()
        {
        }
    }

    public class Principal : IDisposable
    {
        public string Name { get; set; }

        public void Dispose()
        {
        }
    }

    public class UserPrincipal : Principal
    {
        private string[] groups;

        public static UserPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            var account = StandInAccounts.Find(context.Name, identityValue);
            if (account == null)
            {
                return null;
            }
            return new UserPrincipal { Name = identityValue, groups = (account["Groups"] ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries) };
        }

        public IEnumerable<Principal> GetAuthorizationGroups()
        {
            // Only the listed groups are returned, with none nested; the real method expands
            // membership recursively.
            return groups.Select(group => new Principal { Name = group });
        }
    }
}
