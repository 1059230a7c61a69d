using System.Diagnostics;

namespace ExtensionMethods
{
    /// <summary>
    /// Extension methods for the event log
    /// </summary>
    public static class EventLogExtensions
    {
        /// <summary>
        /// Writes the message to the event log as an error entry.
        /// </summary>
        /// <param name="eventLog">Event log, with its source set.</param>
        /// <param name="message">Message of the entry.</param>
        public static void WriteError(this EventLog eventLog, string message)
        {
            eventLog.WriteEntry(message, EventLogEntryType.Error);
        }
    }
}
