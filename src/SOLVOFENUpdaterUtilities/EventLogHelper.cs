using System;
using System.Diagnostics;

namespace SOLVOFENUpdaterUtilities
{
    /// <summary>
    /// Writes to the Application log under the source that "createlogsource" creates.
    /// </summary>
    public static class EventLogHelper
    {
        private const string Source = "ObsaDex Updater";

        public static void WriteTypeEntry(Exception exception, EventLogEntryType type)
        {
            WriteTypeEntry(exception.ToString(), type);
        }

        public static void WriteTypeEntry(string message, EventLogEntryType type)
        {
            EventLog.WriteEntry(Source, message, type);
        }
    }
}
