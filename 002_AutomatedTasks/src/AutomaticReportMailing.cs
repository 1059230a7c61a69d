using BD;
using ExtensionMethods;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using ZkTimeEnterprise;
using ZkTimeEnterpriseKernel.Reports;
using ZkTimeGeneralKernel.AutomatedTasks.ReportMailing;

namespace AutomatedTasks
{
    /// <summary>
    /// Manages sending of automatic report mail.
    /// </summary>
    public class AutomaticReportMailing
    {
        #region Private fields

        // Reference to db manager.
        private DbManagerBase m_dbManager;

        // Stop sending.
        private bool m_stop;

        #endregion

        #region Constructor

        public AutomaticReportMailing(DbManagerBase dbManager)
        {
            m_stop = false;

            m_dbManager = dbManager;
            // The client version is set to the current version before any loading is done.
            m_dbManager.ClientVersion = m_dbManager.CurrentVersion; 
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Send automatic report.
        /// </summary>
        private void SendAutomaticReport()
        {
            UserInfo.Root = true;

            // The flag is checked only once per cycle, so stopping can take up to a minute, or
            // until a longer pass ends, to be seen.
            while (!m_stop)
            {
                // Send the due reports.
                System.Threading.Tasks.Task pass = System.Threading.Tasks.Task.Run(() => SendDueReports());

                // Sleep minute.
                Thread.Sleep(60000);

                // A pass that takes longer than the minute is waited for, so two never run at once.
                pass.Wait();
            }
        }

        /// <summary>
        /// Send each company's due reports.
        /// </summary>
        private void SendDueReports()
        {
            // Load companies. A failure, such as a database that can't be reached, is logged and
            // ends the pass.
            List<string> comps;
            try
            {
                comps = m_dbManager.LoadCompanies();
            }
            catch (Exception ex)
            {
                AutomatedReportCore.WriteError(ex);
                return;
            }
            // One timestamp is taken per pass so every company is checked for due reports against
            // the same moment.
            DateTime baseDate = DateTime.Now;

            foreach (var comp in comps)
            {
                // Each company is handled on its own, so a failure is logged and the remaining
                // companies are still processed.
                try
                {
                    // Init manager.
                    AutomatedReportManager automatedReportManager = new AutomatedReportManager(new EnterpriseSettingManager(comp, m_dbManager));
                    // Send data.
                    automatedReportManager.SendData(baseDate);
                }
                catch (Exception ex)
                {
                    // Compose error string. 
                    StringBuilder txt = new StringBuilder();
                    txt.Append("Stack trace :");
                    txt.AppendLine(ex.StackTrace);
                    txt.Append("Error message :");
                    txt.AppendLine(ex.Message);
                    // Write error to log.
                    AutomatedReportCore.AppLog.WriteError(txt.ToString());
                }
            }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Stop sending.
        /// </summary>
        public void StopSending()
        {
            // Only ends the loop at its next check; a pass already running goes on to finish.
            m_stop = true;
        }

        /// <summary>
        /// Start sending.
        /// </summary>
        public void StartSending()
        {
            SendAutomaticReport();
        }

        #endregion
    }
}
