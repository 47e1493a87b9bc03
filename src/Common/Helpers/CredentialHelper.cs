using System.DirectoryServices.AccountManagement;
using IniParser;
using log4net;

namespace WebPortal.Common.Helpers
{
    /// <summary>
    /// Checks the credentials of a sign-in against Windows, or against the web credentials of the
    /// installation that stand for a Windows account.
    /// </summary>
    public class CredentialHelper
    {
        private static readonly ILog log = LogManager.GetLogger("CredentialHelper");
        private readonly string password;
        private readonly bool isWebCredentials;

        public string Domain { get; private set; }
        public string Login { get; private set; }
        public string DomainLogin => Domain + @"\" + Login;

        public CredentialHelper(string domain, string login, string password, bool isWebCredentials)
        {
            Domain = domain;
            Login = login;
            this.password = password;
            this.isWebCredentials = isWebCredentials;
        }

        /// <summary>
        /// isAdmin is set only for valid credentials: the account is a member of Administrators.
        /// </summary>
        public bool ValidateCredentials(ref bool isAdmin)
        {
            try
            {
                bool? isWebValid = null;
                var webCredentials = isWebCredentials ? new FileIniDataParser().ReadFile(Path.Combine(Product.InstallPath, "WebCredentials.ini")) : null;
                if (webCredentials != null && webCredentials.Sections.ContainsSection(Login))
                {
                    // The web login names the Windows account (DOMAIN\user) that it signs in as.
                    var webLogin = webCredentials[Login];
                    isWebValid = password == webLogin["Password"];
                    var account = webLogin["Account"].Split('\\');
                    Domain = account[0];
                    Login = account[1];
                }

                // One context of the Windows account, after any mapping, checks the password and
                // the groups.
                using var context = CreateContext();
                var isValid = isWebValid ?? context.ValidateCredentials(Login, password);
                if (isValid)
                {
                    using var user = UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, Login);
                    isAdmin = user != null && user.GetAuthorizationGroups().Any(group => "Administrators".Equals(group.Name, StringComparison.OrdinalIgnoreCase));
                }
                return isValid;
            }
            catch (Exception ex)
            {
                log.Error($"An error occurred while validating the credentials of {DomainLogin}", ex);
                return false;
            }
        }

        private PrincipalContext CreateContext()
        {
            return Environment.MachineName.Equals(Domain, StringComparison.OrdinalIgnoreCase) ? new PrincipalContext(ContextType.Machine) : new PrincipalContext(ContextType.Domain, Domain);
        }
    }
}
