using BD;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Text;
using ZkTimeGeneralKernel.AutomatedTasks.ReportMailing;

namespace ZkTimeEnterpriseKernel.Reports
{
    /// <summary>
    /// Sends a company's automated reports by mail, each as the CSV of its query's rows
    /// </summary>
    public class AutomatedReportManager
    {
        #region Private fields

        // Company table of the automated reports.
        private const string REPORTS_TABLE = "INFORMESAUTOMATICOS";

        // Settings of the company whose reports are sent.
        private EnterpriseSettingManager m_settings;

        #endregion

        #region Constructor

        public AutomatedReportManager(EnterpriseSettingManager settings)
        {
            m_settings = settings;
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Reads the company's reports: code, subject, recipients, time of day and query.
        /// </summary>
        private List<(string Code, string Subject, string Recipients, string Time, string Query)> LoadReports()
        {
            var reports = new List<(string Code, string Subject, string Recipients, string Time, string Query)>();

            using (IDB idb = IDB.Create("SELECT Codigo, Asunto, Destinatarios, Hora, Consulta FROM " + REPORTS_TABLE + m_settings.CompanyId))
            {
                if (idb.HasErrors)
                {
                    throw new InvalidOperationException(IDB.Err.Description);
                }

                while (idb.Read())
                {
                    reports.Add((idb.GetString("Codigo"), idb.GetString("Asunto"), idb.GetString("Destinatarios"), idb.GetString("Hora"), idb.GetString("Consulta")));
                }
            }

            return reports;
        }

        /// <summary>
        /// Runs the report's query and writes its rows as CSV: a header of the column names, then
        /// a line per row.
        /// </summary>
        /// <param name="code">Code of the report.</param>
        /// <param name="query">The report's SELECT.</param>
        private string BuildCsv(string code, string query)
        {
            StringBuilder csv = new StringBuilder();

            using (IDB idb = IDB.Create(query))
            {
                if (idb.HasErrors)
                {
                    throw new InvalidOperationException("Report " + code + " of company " + m_settings.CompanyId + ": " + IDB.Err.Description);
                }

                string[] columns = Enumerable.Range(0, idb.FieldCount).Select(idb.GetFieldName).ToArray();
                AppendCsvLine(csv, columns);

                while (idb.Read())
                {
                    // Trailing blanks are the padding of CHAR columns.
                    AppendCsvLine(csv, columns.Select(column => Convert.ToString(idb.GetData(column), CultureInfo.InvariantCulture).TrimEnd(' ')));
                }
            }

            return csv.ToString();
        }

        /// <summary>
        /// Appends one CSV line; a value with a comma, a quote or a line break is quoted, its
        /// quotes doubled.
        /// </summary>
        private static void AppendCsvLine(StringBuilder csv, IEnumerable<string> values)
        {
            csv.Append(string.Join(",", values.Select(value => value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"")));
            csv.Append("\r\n");
        }

        /// <summary>
        /// Mails the CSV as an attachment named after the report, through the company's mail
        /// server.
        /// </summary>
        private void SendMail(string code, string subject, string recipients, string csv)
        {
            using (MailMessage message = new MailMessage())
            using (SmtpClient client = new SmtpClient(m_settings.MailHost, m_settings.MailPort))
            {
                message.From = new MailAddress(m_settings.MailSender);
                foreach (string recipient in recipients.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(r => r.Trim()).Where(r => r.Length > 0))
                {
                    message.To.Add(recipient);
                }

                message.Subject = subject;
                // Mono's SmtpClient wants a body beside the attachments.
                message.Body = "Automated report " + code + ": its rows are in the attached " + code + ".csv.";
                // The message owns the stream and disposes it with the attachment.
                message.Attachments.Add(new Attachment(new MemoryStream(new UTF8Encoding(false).GetBytes(csv)), code + ".csv", "text/csv"));

                client.Send(message);
            }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Sends the company's reports whose time of day is baseDate's hour and minute. The first
        /// report whose query fails, or whose mail is refused, ends the sending in an exception.
        /// </summary>
        /// <param name="baseDate">Moment of the pass.</param>
        public void SendData(DateTime baseDate)
        {
            string time = baseDate.ToString("HH:mm", CultureInfo.InvariantCulture);

            foreach (var report in LoadReports().Where(report => report.Time == time))
            {
                SendMail(report.Code, report.Subject, report.Recipients, BuildCsv(report.Code, report.Query));
            }
        }

        #endregion
    }
}
