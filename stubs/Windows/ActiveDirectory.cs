// Stand-in for System.DirectoryServices.ActiveDirectory: the domain this machine has joined is
// [Domain] Name of accounts.ini (none when empty), and its controller answers when Trusted=true.
namespace System.DirectoryServices.ActiveDirectory
{
    public class ActiveDirectoryObjectNotFoundException : Exception
    {
        public ActiveDirectoryObjectNotFoundException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// This class is empty here; the real DomainController is a disposable directory server object.
    /// </summary>
    public class DomainController
    {
    }

    public class Domain : IDisposable
    {
        public string Name { get; private set; }

        public static Domain GetComputerDomain()
        {
            var name = StandInAccounts.Read()["Domain"]["Name"];
            if (string.IsNullOrEmpty(name))
            {
                throw new ActiveDirectoryObjectNotFoundException("The local computer is not joined to a domain.");
            }
            return new Domain { Name = name };
        }

        public DomainController FindDomainController()
        {
            if (!"true".Equals(StandInAccounts.Read()["Domain"]["Trusted"], StringComparison.OrdinalIgnoreCase))
            {
                throw new ActiveDirectoryObjectNotFoundException($"No domain controller of {Name} answers.");
            }
            return new DomainController();
        }

        public void Dispose()
        {
        }
    }
}
