/*
 * Reports two facts about this computer's Active Directory membership, asking the directory afresh
 * on every read: whether the computer has joined a domain, and whether a controller of that domain
 * can be found.
 */
using System.DirectoryServices.ActiveDirectory;
using log4net;

namespace WebPortal.Common.Helpers
{
    public static class DomainHelper
    {
        private static readonly ILog log = LogManager.GetLogger("DomainHelper");

        public static bool IsDomainJoined
        {
            get
            {
                try
                {
                    using var domain = Domain.GetComputerDomain();
                    return true;
                }
                catch (ActiveDirectoryObjectNotFoundException)
                {
                    // Only the not-joined exception maps to false; any other exception from the
                    // directory call goes on to the caller.
                    return false;
                }
            }
        }

        /// <summary>
        /// True when a controller of this computer's domain answers.
        /// </summary>
        public static bool IsWorkstationTrustedByDomain
        {
            get
            {
                try
                {
                    using var domain = Domain.GetComputerDomain();
                    domain.FindDomainController();
                    return true;
                }
                catch (Exception ex)
                {
                    // Any failure, including not being joined at all, counts as untrusted and is
                    // logged only at Debug level.
                    log.Debug("The workstation is not trusted by a domain.", ex);
                    return false;
                }
            }
        }
    }
}
