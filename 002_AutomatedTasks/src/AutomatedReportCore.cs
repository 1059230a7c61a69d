using BD;
using ExtensionMethods;
using System;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;

namespace AutomatedTasks
{
    /// <summary>
    /// Core of automated report
    /// </summary>
    public class AutomatedReportCore
    {
        #region Private fields

        // LogSource for eventlog
        private const string EVENT_SOURCE = "Automated report task";

        // Reference to automatic report mailing.
        private AutomaticReportMailing m_automaticReportMailing;

        // Reference to app log.
        private static EventLog m_appLog;

        #endregion

        #region Constructor

        public AutomatedReportCore(DbManagerBase dbManager)
        {
            // The mailer is created before the event log is set up, so a failure in its
            // constructor is not logged here.
            m_automaticReportMailing = new AutomaticReportMailing(dbManager);
            InitEventLog();
        }

        #endregion

        #region Public fields

        /// <summary>
        /// Static, so AutomaticReportMailing can log without holding a reference to the core; it
        /// stays null until a core has been constructed.
        /// </summary>
        public static EventLog AppLog
        {
            get { return m_appLog; }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Init eventlog and initiate new eventlog if nessessary.
        /// </summary>
        private void InitEventLog()
        {
            // Create event source if it does not exist yet.
            if (!EventLog.SourceExists(EVENT_SOURCE))
                EventLog.CreateEventSource(EVENT_SOURCE, "Automated report task log");

            // Set source to EventLog class.
            m_appLog = new EventLog();
            // Entries written through AppLog carry this source, which is registered to the
            // dedicated log created above.
            m_appLog.Source = EVENT_SOURCE;
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Run tasks.
        /// </summary>
        public void RunTasks()
        {
            // Only faults from creating or starting the task are caught here; exceptions thrown
            // inside StartSending reach the log through the continuation.
            try
            {
                // Run automated reports in new task.
                Task task = new Task(m_automaticReportMailing.StartSending);
                // The continuation runs whether the task ends normally or faults; on a normal end
                // Exception is null and WriteError writes nothing.
                task.ContinueWith(lastTask =>
                {
                    // Write error.
                    WriteError(lastTask.Exception);
                });
                // Start returns at once, so RunTasks does not block while the sending loop runs
                // for as long as the service lives.
                task.Start();
            }
            catch (Exception ex)
            {
                // Write error.
                WriteError(ex);
            }
        }

        /// <summary>
        /// Write exception to centralized log.
        /// </summary>
        /// <param name="e">Exception.</param>
        internal static void WriteError(Exception e)
        {
            // Check if there was any exception.
            if (e != null)
            {
                // Compose log message.
                StringBuilder sb = new StringBuilder();
                // Each entry holds the stack trace first, then the message, each on its own line.
                sb.Append("Stack trace :");
                sb.AppendLine(e.StackTrace);
                sb.Append("Error message :");
                sb.AppendLine(e.Message);

                // Write error to log.
                m_appLog.WriteError(sb.ToString());
            }
        }

        /// <summary>
        /// Stop tasks.
        /// </summary>
        public void StopTasks()
        {
            // Stop automatic report mailing.
            m_automaticReportMailing.StopSending();
        }

        #endregion
    }
}
