// Stand-in for the Windows event log: each entry is appended as one line to eventlog.txt beside
// the built portal.
namespace System.Diagnostics
{
    public static class EventLog
    {
        public static void WriteEntry(string source, string message, EventLogEntryType type)
        {
            File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "eventlog.txt"), $"{DateTime.Now:s} {type} {source}: {message}{Environment.NewLine}");
        }
    }
}
