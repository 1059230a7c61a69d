/*
 * Runs a program's DbManagerBase subclass on a live engine: TestDbManager, or
 * TestDbManagerWithProcedures on PostgreSQL. The constructor registers the engine through
 * Engines.Use and creates the system tables; each test works on a fresh company code, whose tables
 * are named by appending it, and Dispose deletes that company's EMPRESAS row and drops its tables.
 * The probes read table and field existence and the stored UltimaVersion through the static IDB
 * facade, each on its own IDB. CreateCompanyAtVersion1 builds the 1.00 layout by hand, and
 * AssertUpgradedToVersion1_1 checks the 1.10 layout an upgrade must leave.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BD;
using Xunit;

namespace DB.Tests
{
    /// <summary>
    /// The schema manager's jobs, through a program's own DbManagerBase subclass, on one engine.
    /// </summary>
    public abstract class SchemaManagerTests : IDisposable
    {
        protected readonly TestDbManager m_manager;
        /// <summary>
        /// "C" plus eight hex characters cut to six, as in "CA1B2C"; it is appended to each company
        /// table name.
        /// </summary>
        protected readonly string m_company = Engines.NewTableName("C").Substring(0, 6);

        protected SchemaManagerTests(ServerType serverType, TestDbManager manager)
        {
            m_manager = manager;
            Engines.Use(serverType);
            // The system tables must exist before any test; the failure message is the static IDB
            // error.
            Assert.True(m_manager.CreateSystemTables(), IDB.Err.Description);
        }

        public void Dispose()
        {
            // Results are not checked, so cleanup never fails a test. DEPTOS is dropped on its own
            // because CreateCompanyAtVersion1 makes it by hand under the old name and a test may
            // end before it is renamed.
            IDB.NonQuery("DELETE FROM EMPRESAS WHERE Codigo = '" + m_company + "'");
            IDB transaction = IDB.Create();
            m_manager.DropTables(m_company, transaction);
            transaction.CommitTransaction();
            if (TableExists("DEPTOS" + m_company))
            {
                IDB.NonQuery("DROP TABLE DEPTOS" + m_company);
            }
        }

        /// <summary>
        /// Each probe opens its own IDB and disposes it, apart from any transaction the test holds.
        /// </summary>
        protected bool TableExists(string table)
        {
            using (IDB idb = IDB.Create())
            {
                return idb.TransactionTableExists(table);
            }
        }

        protected FieldExist FieldExists(string table, string field)
        {
            using (IDB idb = IDB.Create())
            {
                return idb.TransactionFieldExist(table, field);
            }
        }

        protected string StoredVersion()
        {
            using (IDB idb = IDB.Create("SELECT UltimaVersion FROM EMPRESAS WHERE Codigo = '" + m_company + "'"))
            {
                Assert.True(idb.Read(), IDB.Err.Description);
                return idb.GetString("UltimaVersion");
            }
        }

        /// <summary>
        /// The company as version 1.00 left it: its tables of that version, DEPTOS under its old
        /// name, and EMPRESAS stamped 1.000.
        /// </summary>
        protected void CreateCompanyAtVersion1()
        {
            // The company row says "1.000", the version its tables are built at just below.
            Assert.True(IDB.Save("EMPRESAS", new[] { "Codigo", "UltimaVersion" }, new[] { m_company, "1.000" }), IDB.Err.Description);
            IDB transaction = IDB.Create();
            Assert.True(m_manager.CreateTablesFromVersion(m_company, transaction, 1.00), IDB.Err.Description);
            // DEPARTAMENTOS is swapped for DEPTOS, so the upgrade has a rename to do.
            Assert.True(transaction.TransactionalNonQuery("DROP TABLE DEPARTAMENTOS" + m_company));
            Assert.True(transaction.TransactionalNonQuery("CREATE TABLE DEPTOS" + m_company + " (Codigo CHAR(10), Nombre CHAR(10))"));
            // E1 keeps a value in Fax, the column the upgrade takes away; its Nombre must survive.
            Assert.True(transaction.TransactionSave("EMPLEADOS" + m_company, new[] { "Codigo", "Nombre", "Fax" }, new[] { "E1", "Ana", "555" }));
            Assert.True(transaction.CommitTransaction(), IDB.Err.Description);

            // Confirms the starting layout: Fax present, Telefono and CENTROS absent.
            Assert.Equal(FieldExist.Exist, FieldExists("EMPLEADOS" + m_company, "Fax"));
            Assert.Equal(FieldExist.NotExist, FieldExists("EMPLEADOS" + m_company, "Telefono"));
            Assert.False(TableExists("CENTROS" + m_company));
        }

        /// <summary>
        /// Expected after an upgrade to 1.10: Telefono in, Fax out, CENTROS created, DEPTOS renamed
        /// to DEPARTAMENTOS, no VIEJA, version "1.100", and E1's Nombre kept.
        /// </summary>
        protected void AssertUpgradedToVersion1_1()
        {
            Assert.Equal(FieldExist.Exist, FieldExists("EMPLEADOS" + m_company, "Telefono"));
            Assert.Equal(FieldExist.NotExist, FieldExists("EMPLEADOS" + m_company, "Fax"));
            Assert.True(TableExists("CENTROS" + m_company));
            Assert.True(TableExists("DEPARTAMENTOS" + m_company));
            Assert.False(TableExists("DEPTOS" + m_company));
            Assert.False(TableExists("VIEJA" + m_company));
            Assert.Equal("1.100", StoredVersion());

            using (IDB idb = IDB.Create("SELECT Nombre FROM EMPLEADOS" + m_company + " WHERE Codigo = 'E1'"))
            {
                Assert.True(idb.Read());
                Assert.Equal("Ana", idb.GetString("Nombre"));
            }
        }

        [Fact]
        public void CompanyTablesAreCreatedListedAndDropped()
        {
            // A second CreateSystemTables on existing tables must also succeed.
            Assert.True(m_manager.CreateSystemTables());
            Assert.Equal(1.10, m_manager.CurrentVersion);
            // Stamped with LastVersionString, the company is built straight at the latest layout:
            // CENTROS present, with no Fax and no VIEJA.
            Assert.True(IDB.Save("EMPRESAS", new[] { "Codigo", "UltimaVersion" }, new[] { m_company, m_manager.LastVersionString }));

            IDB transaction = IDB.Create();
            Assert.True(m_manager.CreateTables(m_company, transaction), IDB.Err.Description);
            Assert.True(transaction.CommitTransaction());
            Assert.True(TableExists("EMPLEADOS" + m_company));
            Assert.True(TableExists("CENTROS" + m_company));
            Assert.False(TableExists("VIEJA" + m_company));
            Assert.Equal(FieldExist.NotExist, FieldExists("EMPLEADOS" + m_company, "Fax"));

            Assert.Contains(m_company, m_manager.LoadCompanies());
            // LoadAllTables maps each company to its table list, expected to equal
            // GetAllDependencies.
            Assert.Equal(m_manager.GetAllDependencies(), m_manager.LoadAllTables()[m_company]);

            // With a null transaction, DropTable drops the one Centre table at once; DropTables
            // then drops the rest inside a transaction.
            Assert.True(m_manager.DropTable(m_company, null, m_manager.GetTablesByGroup(DbGroup.Centre).Single()), IDB.Err.Description);
            Assert.False(TableExists("CENTROS" + m_company));
            transaction = IDB.Create();
            Assert.True(m_manager.DropTables(m_company, transaction));
            Assert.True(transaction.CommitTransaction());
            Assert.False(TableExists("EMPLEADOS" + m_company));
        }

        [Fact]
        public void UpdateDatabaseUpgradesAnOlderCompany()
        {
            CreateCompanyAtVersion1();

            // No company is named; the test expects UpdateDatabase to find this one at 1.000 and
            // bring it to 1.10.
            Assert.True(m_manager.UpdateDatabase(), IDB.Err.Description);

            AssertUpgradedToVersion1_1();
        }

        [Fact]
        public void UpdateVersionUpgradesInTheBackgroundWithProgress()
        {
            CreateCompanyAtVersion1();
            List<string> progress = new List<string>();
            ManualResetEventSlim finished = new ManualResetEventSlim();
            // Each progress step is recorded as "Current/Total"; the finished handler releases the
            // wait below.
            m_manager.UpdateDatabaseProgress += (sender, e) => progress.Add(e.Current + "/" + e.Total);
            m_manager.UpdateDatabaseFinished += (sender, e) => finished.Set();

            // The worker's events are raised in the order they are reported.
            SynchronizationContext.SetSynchronizationContext(new InlineSynchronizationContext());
            // The context is set only around this call, and the call returns before the work ends;
            // the wait below allows up to a minute.
            m_manager.UpdateVersion(m_company, 1.00);
            SynchronizationContext.SetSynchronizationContext(null);

            Assert.True(finished.Wait(TimeSpan.FromMinutes(1)));
            AssertUpgradedToVersion1_1();
            // Six steps, reported in order and each once.
            Assert.Equal(new[] { "1/6", "2/6", "3/6", "4/6", "5/6", "6/6" }, progress);
        }

        [Fact]
        public void SystemTablesGainTheirNewColumns()
        {
            // PARAMETROS is rebuilt as at version 1.00; an empty company string is passed, since
            // system table names carry no company code.
            IDB.NonQuery("DROP TABLE PARAMETROS");
            DbTable parameters = m_manager.SystemTables.Single(t => t.TableName == "PARAMETROS");
            Assert.True(parameters.CreateFromVersionTable(string.Empty, 1.00));
            Assert.Equal(FieldExist.NotExist, FieldExists("PARAMETROS", "Valor"));

            // Upgrading the system tables from 1.00 adds the Valor column back.
            Assert.True(m_manager.UpdateSystemTables(1.00), IDB.Err.Description);

            Assert.Equal(FieldExist.Exist, FieldExists("PARAMETROS", "Valor"));
        }

        [Fact]
        public void FixDatabaseVersionPadsShortVersions()
        {
            // A short version "1.1" is stored; the call is expected to pad it to three decimals,
            // "1.100".
            Assert.True(IDB.Save("EMPRESAS", new[] { "Codigo", "UltimaVersion" }, new[] { m_company, "1.1" }));

            Assert.True(m_manager.FixDatabaseVersionIfNeeded());

            Assert.Equal("1.100", StoredVersion());
        }

        [Fact]
        public void GroupDependencyListsFollowTheGroups()
        {
            Assert.Equal(new[] { DbGroup.Employees, DbGroup.Department, DbGroup.Centre, DbGroup.Workdays, DbGroup.Events, DbGroup.Payroll, DbGroup.Calendars, DbGroup.Profiles },
                m_manager.GetDependenciesByGroup(DbGroup.Calendars).ToArray());
            Assert.Equal(new[] { DbGroup.Payroll, DbGroup.Workdays, DbGroup.Employees, DbGroup.Profiles, DbGroup.AttenandancePunches, DbGroup.AttendancePhotos, DbGroup.AccessPunches, DbGroup.Petitions, DbGroup.Logs, DbGroup.Closure },
                m_manager.GetDependenciesByGroupToDel(DbGroup.Payroll).ToArray());
            // A group with no dependency list yields null, not an empty list.
            Assert.Null(m_manager.GetDependenciesByGroup(DbGroup.Fundae));
            Assert.Single(m_manager.GetTablesByGroup(DbGroup.Employees));
            Assert.Equal(2, m_manager.GetTablesByGroup(DbGroup.System).Count());
        }
    }

    /// <summary>
    /// Runs what is posted to it at once, on the poster's thread.
    /// </summary>
    internal class InlineSynchronizationContext : SynchronizationContext
    {
        /// <summary>
        /// Runs the callback synchronously on the posting thread, so the progress handler adds to
        /// its list one step at a time and in reporting order.
        /// </summary>
        public override void Post(SendOrPostCallback d, object state)
        {
            d(state);
        }
    }

    /// <summary>
    /// MariaDB runs through ServerType.MySql with the plain manager.
    /// </summary>
    public class MariaDbSchemaManagerTests : SchemaManagerTests
    {
        public MariaDbSchemaManagerTests() : base(ServerType.MySql, new TestDbManager())
        {
        }
    }

    /// <summary>
    /// PostgreSQL uses the manager that also has procedures and scripts.
    /// </summary>
    public class PostgreSqlSchemaManagerTests : SchemaManagerTests
    {
        public PostgreSqlSchemaManagerTests() : base(ServerType.PostgreSQL, new TestDbManagerWithProcedures())
        {
        }

        /// <summary>
        /// Counts catalog rows named name plus company, lower-cased because PostgreSQL keeps
        /// unquoted names that way; "PostgreSQL" is the Id Engines registers.
        /// </summary>
        private long Count(string catalog, string nameColumn, string name)
        {
            return NSIDBProvider.GetNSIDB(ServerType.PostgreSQL.ToString()).Scalar("SELECT COUNT(*) FROM " + catalog + " WHERE " + nameColumn + " = '" + (name + m_company).ToLower() + "'");
        }

        [Fact]
        public void UpgradeRefreshesAndDropsProceduresAndScripts()
        {
            CreateCompanyAtVersion1();
            // PR_VIEJO is made by hand; the upgrade is expected to drop it, create PR_ALTA and
            // create the V_EMPLEADOS view.
            Assert.True(IDB.NonQuery("CREATE PROCEDURE PR_VIEJO" + m_company + "() LANGUAGE SQL AS $$ SELECT 1 $$"));

            Assert.True(m_manager.UpdateDatabase(), IDB.Err.Description);

            AssertUpgradedToVersion1_1();
            Assert.Equal(1, Count("pg_proc", "proname", "PR_ALTA"));
            Assert.Equal(0, Count("pg_proc", "proname", "PR_VIEJO"));
            Assert.Equal(1, Count("information_schema.views", "table_name", "V_EMPLEADOS"));

            IDB transaction = IDB.Create();
            // DropProcedures and DropScripts take both away in one committed transaction.
            Assert.True(m_manager.DropProcedures(m_company, transaction));
            Assert.True(m_manager.DropScripts(m_company, transaction));
            Assert.True(transaction.CommitTransaction());
            Assert.Equal(0, Count("pg_proc", "proname", "PR_ALTA"));
            Assert.Equal(0, Count("information_schema.views", "table_name", "V_EMPLEADOS"));
        }

        [Fact]
        public void ABackgroundSystemTablesUpdateThatThrowsKeepsItsError()
        {
            ManualResetEventSlim finished = new ManualResetEventSlim();
            m_manager.UpdateDatabaseFinished += (sender, e) => finished.Set();
            // The server is down: the driver throws on connecting.
            DbSettings settings = NSIDBProvider.DbSettings.Single();
            // The registered settings object is changed in place, so the next connection uses this
            // address.
            settings.ServerAddress = "127.0.0.1,1";

            // A null company starts only the system tables update in the background.
            m_manager.UpdateVersion(null, 1.00);

            bool ended = finished.Wait(TimeSpan.FromMinutes(1));
            // The address is restored before asserting, so a failure does not leave the
            // registration pointing at it.
            settings.ServerAddress = "127.0.0.1";
            Assert.True(ended);
            Assert.Contains("LaunchSystemTablesUpdate", IDB.Err.Description);
        }
    }
}
