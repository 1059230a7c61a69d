/*
 * Runs the automated report service end to end against a local PostgreSQL database and an SMTP
 * receiver inside the test. The constructor clears the registered databases and registers the
 * local one. It then sends event log entries to a fresh temporary folder, creates the system
 * tables and a two-row data table, and takes a due and a not-due time of day. Each test adds
 * companies with their tables and mail settings, adds reports, starts the core and checks the
 * mails or log entries. Dispose stops the core and removes the companies, the data table and the
 * folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using BD;
using Xunit;

// The layer's IDB facade, the core's event log and the environment are static: the tests run one
// at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AutomatedTasks.Tests
{
    /// <summary>
    /// The automated report service as the program joins it, on the PostgreSQL that .ci/run
    /// starts, with a mail server of the test's own.
    /// </summary>
    public class ReportMailingTests : IDisposable
    {
        /// <summary>
        /// Name of the event log that LogEntry reads the core's entries from.
        /// </summary>
        private const string LOG_NAME = "Automated report task log";

        private readonly AutomatedTasksDbManager m_manager;
        private readonly SmtpReceiver m_smtp = new SmtpReceiver();
        /// <summary>
        /// Each test instance gets its own folder, so one test's entries never show up in
        /// another's; Dispose deletes it.
        /// </summary>
        private readonly string m_logFolder = Path.Combine(Path.GetTempPath(), "evlog-" + Guid.NewGuid().ToString("N"));
        private readonly string m_dataTable = NewCode("DATOS");
        private readonly List<string> m_companies = new List<string>();
        /// <summary>
        /// The current minute as HH:mm, the format SendData compares a report's Hora against.
        /// </summary>
        private readonly string m_due;
        private readonly string m_notDue;
        private AutomatedReportCore m_core;

        public ReportMailingTests()
        {
            // Leaves the local database as the only one registered;
            // CompaniesThatCantBeLoadedAreLogged relies on this through DbSettings.Single().
            foreach (DbSettings registered in NSIDBProvider.DbSettings)
            {
                NSIDBProvider.DeleteNSIDB(registered.Id);
            }

            NSIDBProvider.AddNSIDBConfig(new DbSettings
            {
                Id = "PostgreSQL",
                DbServerType = ServerType.PostgreSQL,
                ServerAddress = "127.0.0.1",
                Database = "backend",
                User = "backend",
                Password = "backend",
            });

            // Mono reads it whenever an event log is made, so the core's entries land in this folder.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + m_logFolder);

            m_manager = new AutomatedTasksDbManager();
            // Each assert's message is the layer's last error description, so a failure shows the
            // database's reason.
            Assert.True(m_manager.CreateSystemTables(), IDB.Err.Description);

            Assert.True(IDB.NonQuery("CREATE TABLE " + m_dataTable + " (Nombre VARCHAR(30), Importe INT)"), IDB.Err.Description);
            // The second row holds quotes and a comma, so the CSV quoting is tested: it must come
            // out as "Luis ""hijo"", jr".
            Assert.True(IDB.NonQuery("INSERT INTO " + m_dataTable + " VALUES ('Ana', 10), ('Luis \"hijo\", jr', 20)"), IDB.Err.Description);

            // The due report must still be due when the pass takes its time, a few seconds on.
            if (DateTime.Now.Second >= 55)
            {
                // At second 57 this sleeps 4 s, to second 1 of the next minute, leaving almost a
                // whole minute before m_due stops matching.
                Thread.Sleep(TimeSpan.FromSeconds(61 - DateTime.Now.Second));
            }

            m_due = DateTime.Now.ToString("HH:mm");
            // Thirty minutes on is always another HH:mm, even across midnight (23:45 gives 00:15),
            // so a report at m_notDue is never due during the test.
            m_notDue = DateTime.Now.AddMinutes(30).ToString("HH:mm");
        }

        /// <summary>
        /// The quoted aliases keep the header as Nombre,Importe, because PostgreSQL folds unquoted
        /// names to lower case. ORDER BY puts Ana before Luis, as Csv expects.
        /// </summary>
        private string Query => "SELECT Nombre AS \"Nombre\", Importe AS \"Importe\" FROM " + m_dataTable + " ORDER BY Importe";

        private const string Csv = "Nombre,Importe\r\nAna,10\r\n\"Luis \"\"hijo\"\", jr\",20\r\n";

        private static string NewCode(string prefix)
        {
            // The prefix plus the first eight hex digits of a new GUID in upper case, e.g.
            // DATOS1A2B3C4D.
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpper();
        }

        /// <summary>
        /// A company in EMPRESAS with its tables, whose settings point at the test's mail server
        /// </summary>
        private string AddCompany()
        {
            // Cut to seven characters: T plus six hex digits, e.g. T1A2B3C.
            string company = NewCode("T").Substring(0, 7);
            m_companies.Add(company);
            // The version is padded with zeros to five characters, so "1.0" is saved as "1.000".
            Assert.True(IDB.Save("EMPRESAS", new[] { "Codigo", "UltimaVersion" }, new[] { company, m_manager.LastVersionString.PadRight(5, '0') }), IDB.Err.Description);
            using (IDB transaction = IDB.Create())
            {
                // The company's tables are created in one transaction; a failed CreateTables ends
                // the test before the commit.
                Assert.True(m_manager.CreateTables(company, transaction), IDB.Err.Description);
                Assert.True(transaction.CommitTransaction(), IDB.Err.Description);
            }

            // Every company sends through the test's receiver on the local host.
            foreach (string[] setting in new[] { new[] { "ServidorCorreo", "127.0.0.1" }, new[] { "PuertoCorreo", m_smtp.Port.ToString() }, new[] { "RemitenteCorreo", "informes@example.com" } })
            {
                Assert.True(IDB.Save("CONFIGURACION" + company, new[] { "Clave", "Valor" }, setting), IDB.Err.Description);
            }

            return company;
        }

        private void AddReport(string company, string code, string subject, string recipients, string time, string query)
        {
            Assert.True(IDB.Save("INFORMESAUTOMATICOS" + company, new[] { "Codigo", "Asunto", "Destinatarios", "Hora", "Consulta" }, new[] { code, subject, recipients, time, query }), IDB.Err.Description);
        }

        private void Start()
        {
            m_core = new AutomatedReportCore(m_manager);
            m_core.RunTasks();
        }

        /// <summary>
        /// The mails received once count have arrived and a moment has passed for any other
        /// </summary>
        private List<(string[] Recipients, string Raw)> Mails(int count)
        {
            // The first wait gives the expected mails up to 30 s to arrive. The second gives one
            // more mail 3 s, so any extra mail is in the list and fails the count asserts.
            m_smtp.WaitFor(count, TimeSpan.FromSeconds(30));
            return m_smtp.WaitFor(count + 1, TimeSpan.FromSeconds(3));
        }

        /// <summary>
        /// The core's first log entry whose message has the text, once it is written
        /// </summary>
        private static EventLogEntry LogEntry(string text)
        {
            EventLogEntry entry = null;
            // Polls every 200 ms for up to 30 s. It returns null when no entry matches, which the
            // callers' NotNull asserts catch.
            for (Stopwatch watch = Stopwatch.StartNew(); entry == null && watch.Elapsed < TimeSpan.FromSeconds(30); Thread.Sleep(200))
            {
                entry = new EventLog(LOG_NAME).Entries.Cast<EventLogEntry>().FirstOrDefault(e => e.Message.Contains(text));
            }

            return entry;
        }

        private static void AssertReportMail((string[] Recipients, string Raw) mail, string[] recipients, string subject, string code)
        {
            Assert.Equal(recipients, mail.Recipients);
            Assert.Contains("\r\nSubject: " + subject + "\r\n", mail.Raw);
            // The decoded attachment must equal Csv to the byte, line breaks included.
            Assert.Equal(Csv, SmtpReceiver.Attachment(mail.Raw, code + ".csv"));
        }

        [Fact]
        public void RunTasksMailsEachCompanysDueReportsOnly()
        {
            string first = AddCompany();
            string second = AddCompany();
            // The blank after the semicolon must be trimmed: two recipients are expected, ana and
            // luis.
            AddReport(first, "DIARIO", "Ventas de la primera", "ana@example.com; luis@example.com", m_due, Query);
            AddReport(first, "TARDE", "No toca", "ana@example.com", m_notDue, Query);
            AddReport(second, "SEMANAL", "Ventas de la segunda", "eva@example.com", m_due, Query);

            Start();
            List<(string[] Recipients, string Raw)> mails = Mails(2);

            Assert.Equal(2, mails.Count);
            // TARDE's time is m_notDue, so no pass in the test's window sends it.
            Assert.DoesNotContain(mails, m => m.Raw.Contains("TARDE.csv"));
            AssertReportMail(mails.Single(m => m.Raw.Contains("DIARIO.csv")), new[] { "ana@example.com", "luis@example.com" }, "Ventas de la primera", "DIARIO");
            AssertReportMail(mails.Single(m => m.Raw.Contains("SEMANAL.csv")), new[] { "eva@example.com" }, "Ventas de la segunda", "SEMANAL");
        }

        [Fact]
        public void AFailingReportIsLoggedAndTheNextCompanyStillGetsItsMail()
        {
            string failing = AddCompany();
            string working = AddCompany();
            string missingTable = NewCode("NOEXISTE");
            // This query fails on a table that doesn't exist. The entry searched for below matches
            // the message BuildCsv throws: "Report ROTO of company " plus the company.
            AddReport(failing, "ROTO", "Roto", "ana@example.com", m_due, "SELECT Nombre FROM " + missingTable);
            AddReport(working, "DIARIO", "Ventas", "eva@example.com", m_due, Query);

            Start();
            List<(string[] Recipients, string Raw)> mails = Mails(1);

            Assert.Single(mails);
            AssertReportMail(mails[0], new[] { "eva@example.com" }, "Ventas", "DIARIO");

            EventLogEntry entry = LogEntry("Report ROTO of company " + failing);
            Assert.NotNull(entry);
            Assert.Equal(EventLogEntryType.Error, entry.EntryType);
            // Compared in lower case because PostgreSQL reports the unquoted table name in lower
            // case.
            Assert.Contains(missingTable.ToLower(), entry.Message.ToLower());
        }

        [Fact]
        public void CompaniesThatCantBeLoadedAreLogged()
        {
            // The server is down: the driver throws on connecting.
            DbSettings settings = NSIDBProvider.DbSettings.Single();
            settings.ServerAddress = "127.0.0.1,1";

            Start();
            EventLogEntry entry = LogEntry("LoadCompanies");
            // The address is restored before the asserts, so Dispose can still reach the database
            // even when an assert fails.
            settings.ServerAddress = "127.0.0.1";

            Assert.NotNull(entry);
            Assert.Equal(EventLogEntryType.Error, entry.EntryType);
        }

        [Fact]
        public void APassLongerThanAMinuteEndsBeforeTheNextStarts()
        {
            // The first pass's three reports take 63 s; the next pass has a report of the minute after,
            // still due when it starts after the first pass.
            string company = AddCompany();
            // From second 40 on, this waits for the next minute, so the reports are saved and the
            // core started within the minute of the LENTO times.
            if (DateTime.Now.Second >= 40)
            {
                Thread.Sleep(TimeSpan.FromSeconds(61 - DateTime.Now.Second));
            }

            foreach (string code in new[] { "LENTO1", "LENTO2", "LENTO3" })
            {
                // Each query sleeps 21 s in the database, 63 s for all three.
                AddReport(company, code, code, "ana@example.com", DateTime.Now.ToString("HH:mm"), "SELECT 1 AS \"Uno\" FROM pg_sleep(21)");
            }

            AddReport(company, "SIGUIENTE", "SIGUIENTE", "eva@example.com", DateTime.Now.AddMinutes(1).ToString("HH:mm"), Query);

            Start();
            // All four mails get up to 100 s. SIGUIENTE must arrive last, after the three slow
            // ones.
            List<(string[] Recipients, string Raw)> mails = m_smtp.WaitFor(4, TimeSpan.FromSeconds(100));

            Assert.Equal(4, mails.Count);
            Assert.Contains("SIGUIENTE.csv", mails[3].Raw);
        }

        public void Dispose()
        {
            // Null when the test ended before Start.
            m_core?.StopTasks();
            m_smtp.Dispose();
            foreach (string company in m_companies)
            {
                // Cleanup results are not asserted, so a failure with one company still lets the
                // others and the data table be removed.
                IDB.NonQuery("DELETE FROM EMPRESAS WHERE Codigo = '" + company + "'");
                using (IDB transaction = IDB.Create())
                {
                    m_manager.DropTables(company, transaction);
                    transaction.CommitTransaction();
                }
            }

            IDB.NonQuery("DROP TABLE " + m_dataTable);
            if (Directory.Exists(m_logFolder))
            {
                Directory.Delete(m_logFolder, true);
            }
        }
    }
}
