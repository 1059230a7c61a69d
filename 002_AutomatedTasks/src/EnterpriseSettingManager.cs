using BD;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZkTimeGeneralKernel.AutomatedTasks.ReportMailing
{
    /// <summary>
    /// A company's settings for mailing its reports, read from the company's settings table
    /// </summary>
    public class EnterpriseSettingManager
    {
        #region Private fields

        // Keys of the settings rows.
        private const string MAIL_HOST_KEY = "ServidorCorreo";
        private const string MAIL_PORT_KEY = "PuertoCorreo";
        private const string MAIL_SENDER_KEY = "RemitenteCorreo";

        // Port of the mail server when the company sets none.
        private const int DEFAULT_MAIL_PORT = 25;

        private string m_companyId;
        private string m_mailHost;
        private int m_mailPort;
        private string m_mailSender;

        #endregion

        #region Constructor

        /// <summary>
        /// Reads the company's settings from the settings table that the manager registers.
        /// </summary>
        /// <param name="companyId">Code of the company in EMPRESAS.</param>
        /// <param name="dbManager">Schema manager of the program.</param>
        public EnterpriseSettingManager(string companyId, DbManagerBase dbManager)
        {
            m_companyId = companyId;

            Dictionary<string, string> settings = ReadSettings(dbManager.GetTablesByGroup(DbGroup.Settings).First().TableName + companyId);

            settings.TryGetValue(MAIL_HOST_KEY, out m_mailHost);
            settings.TryGetValue(MAIL_SENDER_KEY, out m_mailSender);
            string port;
            m_mailPort = settings.TryGetValue(MAIL_PORT_KEY, out port) ? int.Parse(port, CultureInfo.InvariantCulture) : DEFAULT_MAIL_PORT;
        }

        #endregion

        #region Public fields

        /// <summary>
        /// Code of the company
        /// </summary>
        public string CompanyId
        {
            get { return m_companyId; }
        }

        /// <summary>
        /// Host of the company's mail server; null when not set
        /// </summary>
        public string MailHost
        {
            get { return m_mailHost; }
        }

        /// <summary>
        /// Port of the company's mail server
        /// </summary>
        public int MailPort
        {
            get { return m_mailPort; }
        }

        /// <summary>
        /// Address the company's reports are sent from; null when not set
        /// </summary>
        public string MailSender
        {
            get { return m_mailSender; }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Reads every key and value row of the settings table.
        /// </summary>
        /// <param name="tableName">Settings table of the company.</param>
        /// <returns>The values by key.</returns>
        private static Dictionary<string, string> ReadSettings(string tableName)
        {
            Dictionary<string, string> settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            using (IDB idb = IDB.Create("SELECT Clave, Valor FROM " + tableName))
            {
                if (idb.HasErrors)
                {
                    throw new InvalidOperationException(IDB.Err.Description);
                }

                while (idb.Read())
                {
                    settings[idb.GetString("Clave")] = idb.GetString("Valor");
                }
            }

            return settings;
        }

        #endregion
    }
}
