/*
 * Writes a failed sign-in of the given login to the Windows event log as a failure-audit entry.
 */
using System.Diagnostics;

namespace WebPortal.Common.Helpers
{
    public static class FailureAudit
    {
        public static void Write(string domainLogin)
        {
            EventLog.WriteEntry($"{Product.Name} Web Portal", $"Logon failure: {domainLogin}", EventLogEntryType.FailureAudit);
        }
    }
}
