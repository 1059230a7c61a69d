/*
 * Holds the table, stored-procedure and script definitions of a database schema, and creates,
 * drops and upgrades them. It works on two kinds of tables: per-company tables, whose physical
 * names are the table name with the company code appended, and system tables, handled with an
 * empty company code. Derived classes fill the lists from the constructor through AddTables1_0,
 * AddStoredProcedures and AddScripts. An upgrade reads each company's stored version from EMPRESAS
 * and runs the table, procedure and script updates in that order, each in its own transaction,
 * stopping at the first failure. The table update writes CurrentVersion, the highest version among
 * all definitions, back to EMPRESAS, and UpdateVersion runs the same steps on a BackgroundWorker
 * that reports progress through events.
 */
using DB.Clases;
using DB.Exceptions;
using ExtensionMethods;
using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

namespace BD
{
    /// <summary>
    /// Each instance keeps its own lists, filled once by the constructor and then read by every
    /// create, drop and update method.
    /// </summary>
    public abstract class DbManagerBase : IVersionable
    {
        /// <summary>
        /// Per-company tables; the existence checks and the DROP TABLE below build the physical
        /// name as TableName followed by the company code.
        /// </summary>
        protected List<DbTable> m_tables;
        /// <summary>
        /// Tables outside any company, created and updated with an empty company code, always in a
        /// transaction of their own.
        /// </summary>
        protected List<DbTable> m_systemTables;
        /// <summary>
        /// Factories rather than procedures: each enumeration of GetStoredProceduresFromFactories
        /// asks every factory again for the procedure of the given server type.
        /// </summary>
        protected List<IStoredProcedureFactory> m_storedProcedureFactories;
        /// <summary>
        /// Script factories; unlike the procedure queries, every script query in this class skips
        /// null results from a factory.
        /// </summary>
        protected List<IScriptFactory> m_scriptFactories;
        /// <summary>
        /// Caption of the error box shown by UpdateSystemTables.
        /// </summary>
        protected string m_applicationName;
        /// <summary>
        /// Worker of the running asynchronous update, or null when none runs; progress reports in
        /// LaunchCompanyTablesUpdate are skipped while it is null, so synchronous updates report
        /// nothing.
        /// </summary>
        protected BackgroundWorker m_bw;

        protected string m_centerLabel;
        protected string m_departmentLabel;
        private bool m_ignoreDefaults;
        private double m_clientVersion;

        /// <summary>
        /// Raised from the worker's ProgressChanged handler, once per table in each of the two
        /// reporting passes of the company table update.
        /// </summary>
        public event UpdateDatabaseProgressHandler UpdateDatabaseProgress;
        /// <summary>
        /// Raised when the worker completes, whether the update succeeded or failed; the outcome
        /// itself is not passed on.
        /// </summary>
        public event UpdateDatabaseFinishedHandler UpdateDatabaseFinished;

        #region Constructor

        /// <summary>
        /// The lists are created first because the derived overrides called next add to them.
        /// </summary>
        protected DbManagerBase()
        {
            InitializeCollections();
            AddTables1_0();
            AddStoredProcedures();
            AddScripts();
        }

        #endregion Constructor

        /// <summary>
        /// Reads the Codigo column of every row in EMPRESAS into a new list, which is empty when
        /// the table has no rows.
        /// </summary>
        public List<string> LoadCompanies()
        {
            IDB idb;
           
            List<string> _companies = new List<string>();
     
            idb = IDB.Create("SELECT Codigo FROM EMPRESAS");
           
            while (idb.Read())
            {
                _companies.Add(idb.GetString("Codigo"));
            }
            idb.CloseReader();
            return _companies;
        }

        /// <summary>
        /// Maps each company code to the same full group list; it returns null, not an empty
        /// dictionary, when there are no companies, and a repeated code would make Dictionary.Add
        /// throw.
        /// </summary>
        public Dictionary<string, List<DbGroup>> LoadAllTables()
        {
            Dictionary<string, List<DbGroup>> _companiesTableDictionary = new Dictionary<string, List<DbGroup>>();
            List<string> companies = LoadCompanies();
            if (companies.Count > 0)
            {
                for (int x = 0; x < companies.Count; x++)
                    _companiesTableDictionary.Add(companies[x], GetAllDependencies());

                return _companiesTableDictionary;
            }

            return null;
        }

        /// <summary>
        /// The query is deferred, so tables added to the lists later still show up when it is
        /// enumerated.
        /// </summary>
        public IEnumerable<DbTable> GetTablesByGroup(DbGroup dbgroup)
        {
            IEnumerable<DbTable> result = m_tables.Where(table => table.DatabaseGroup == dbgroup && !table.IsObsolete);
            // The System group is looked up in m_systemTables instead of m_tables, replacing the
            // first query.
            if (dbgroup == DbGroup.System)
            {
                result = m_systemTables.Where(table => table.DatabaseGroup == dbgroup && !table.IsObsolete);
            }

            return result;
        }

        public List<DbTable> GetAllTables()
        {
            return m_tables;
        }

        /// <summary>
        /// Lists the groups a group needs, built by recursion, with repeats kept. Workdays gives
        /// Workdays, Events, Payroll; Employees gives Employees, Department, Centre, Workdays,
        /// Events, Payroll, Calendars, Profiles. Groups not in the switch return null.
        /// </summary>
        public List<DbGroup> GetDependenciesByGroup(DbGroup group)
        {
            List<DbGroup> result = new List<DbGroup>();
            switch (group)
            {
                case DbGroup.AccessPunches:
                case DbGroup.AttenandancePunches:
                case DbGroup.Closure:
                    result.Add(group);
                    // Punch and closure groups need everything Employees needs, after themselves.
                    result = result.Concat(GetDependenciesByGroup(DbGroup.Employees)).ToList();
                    return result;
                case DbGroup.Calendars:
                case DbGroup.Profiles:
                    // Calendars and Profiles return the Employees list without putting themselves
                    // first; both already appear in that list.
                    return GetDependenciesByGroup(DbGroup.Employees);
                case DbGroup.Employees:
                    result.Add(group);
                    result = result.Concat(GetDependenciesByGroup(DbGroup.Department)).ToList();
                    result = result.Concat(GetDependenciesByGroup(DbGroup.Centre)).ToList();
                    result = result.Concat(GetDependenciesByGroup(DbGroup.Workdays)).ToList();
                    result.Add(DbGroup.Calendars);
                    result.Add(DbGroup.Profiles);
                    return result;
                case DbGroup.Petitions:
                case DbGroup.Logs:
                    result.Add(group);
                    result = result.Concat(GetDependenciesByGroup(DbGroup.Employees)).ToList();
                    // Petitions and Logs also need System, appended after the Employees list.
                    result = result.Concat(GetDependenciesByGroup(DbGroup.System)).ToList();
                    return result;
                case DbGroup.Centre:
                case DbGroup.Department:
                case DbGroup.Events:
                case DbGroup.ReportTemplates:
                case DbGroup.Terminals:
                case DbGroup.Payroll:
                case DbGroup.Visitors:
                case DbGroup.System:
                    result.Add(group);
                    return result;
                case DbGroup.Workdays:
                    result.Add(group);
                    result = result.Concat(GetDependenciesByGroup(DbGroup.Events)).ToList();
                    result = result.Concat(GetDependenciesByGroup(DbGroup.Payroll)).ToList();
                    return result;
                case DbGroup.AttendancePhotos:
                    result.Add(group);
                    // AttendancePhotos gives AttendancePhotos, AttenandancePunches and then the
                    // whole Employees list.
                    result = result.Concat(GetDependenciesByGroup(DbGroup.AttenandancePunches)).ToList();
                    return result;
                default:
                    return null;
            }
        }

        /// <summary>
        /// The reverse direction: the groups that go along when a group is deleted. Employees
        /// expands to Employees, Profiles, AttenandancePunches, AttendancePhotos, AccessPunches,
        /// Petitions, Logs, Closure; leaf groups return only themselves and groups not in the
        /// switch return null.
        /// </summary>
        public List<DbGroup> GetDependenciesByGroupToDel(DbGroup group)
        {
            List<DbGroup> result = new List<DbGroup>();
            switch (group)
            {
                case DbGroup.AccessPunches:
                case DbGroup.ReportTemplates:
                case DbGroup.Terminals:
                case DbGroup.Closure:
                case DbGroup.Petitions:
                case DbGroup.Visitors:
                case DbGroup.Logs:
                case DbGroup.AttendancePhotos:
                    result.Add(group);
                    return result;
                case DbGroup.Centre:
                case DbGroup.Department:
                case DbGroup.Calendars:
                case DbGroup.Workdays:
                    result.Add(group);
                    // Deleting Centre, Department, Calendars or Workdays cascades into the whole
                    // Employees set.
                    result = result.Concat(GetDependenciesByGroupToDel(DbGroup.Employees)).ToList();
                    return result;
                case DbGroup.Employees:
                    result.Add(group);
                    result.Add(DbGroup.Profiles);
                    result = result.Concat(GetDependenciesByGroupToDel(DbGroup.AttenandancePunches)).ToList();
                    result = result.Concat(GetDependenciesByGroupToDel(DbGroup.AccessPunches)).ToList();
                    result = result.Concat(GetDependenciesByGroupToDel(DbGroup.Petitions)).ToList();
                    result = result.Concat(GetDependenciesByGroupToDel(DbGroup.Logs)).ToList();
                    result = result.Concat(GetDependenciesByGroupToDel(DbGroup.Closure)).ToList();
                    return result;
                case DbGroup.Events:
                    result.Add(group);
                    result.Add(DbGroup.Calendars);
                    // Events takes Calendars with it and cascades through Workdays into the
                    // Employees set.
                    result = result.Concat(GetDependenciesByGroupToDel(DbGroup.Workdays)).ToList();
                    return result;
                case DbGroup.Payroll:
                    result.Add(group);
                    result = result.Concat(GetDependenciesByGroupToDel(DbGroup.Workdays)).ToList();
                    return result;
                case DbGroup.Profiles:
                    // Profiles maps to the Employees set, which lists Profiles second.
                    return GetDependenciesByGroupToDel(DbGroup.Employees);
                case DbGroup.System:
                    result.Add(group);
                    result = result.Concat(GetDependenciesByGroupToDel(DbGroup.Petitions)).ToList();
                    result = result.Concat(GetDependenciesByGroupToDel(DbGroup.Logs)).ToList();
                    return result;
                case DbGroup.AttenandancePunches:
                    result.Add(group);
                    result = result.Concat(GetDependenciesByGroupToDel(DbGroup.AttendancePhotos)).ToList();
                    return result;
                default:
                    return null;
            }
        }

        /// <summary>
        /// The seventeen groups LoadAllTables gives each company, as a new list on every call so
        /// callers may change it; Visitors, handled by the dependency switches, is not among them.
        /// </summary>
        public List<DbGroup> GetAllDependencies()
        {
            return new List<DbGroup>() { DbGroup.AccessPunches,
                                         DbGroup.AttenandancePunches,
                                         DbGroup.Calendars,
                                         DbGroup.Centre,
                                         DbGroup.Closure,
                                         DbGroup.Department,
                                         DbGroup.Employees,
                                         DbGroup.Events,
                                         DbGroup.Logs,
                                         DbGroup.Petitions,
                                         DbGroup.Payroll,
                                         DbGroup.Profiles,
                                         DbGroup.ReportTemplates,
                                         DbGroup.System,
                                         DbGroup.Terminals,
                                         DbGroup.Workdays,
                                         DbGroup.AttendancePhotos };
        }

        #region Private Methods

        private void InitializeCollections()
        {
            m_systemTables = new List<DbTable>();
            m_tables = new List<DbTable>();
            m_storedProcedureFactories = new List<IStoredProcedureFactory>();
            m_scriptFactories = new List<IScriptFactory>();
        }

        /// <summary>
        /// Called from the base constructor, so it runs before any derived constructor body and
        /// cannot rely on fields that body sets.
        /// </summary>
        protected abstract void AddTables1_0();

        /// <summary>
        /// Optional hook for filling m_storedProcedureFactories; when it adds nothing,
        /// CurrentVersion ignores procedures.
        /// </summary>
        protected virtual void AddStoredProcedures()
        {
        }

        /// <summary>
        /// Optional hook for filling m_scriptFactories, with the same effect on CurrentVersion as
        /// AddStoredProcedures.
        /// </summary>
        protected virtual void AddScripts()
        {
        }

        //Este método es para crear lss tablas del sistema que no están en ninguna empresa por ejemplo la del asistente virtual
        public bool CreateSystemTables()
        {
            // All missing system tables are created in one transaction; the loop stops at the
            // first failure and everything is rolled back, while tables that already exist are
            // left as they are.
            IDB transaction = IDB.Create();
            bool _result = true;
            for (int i = 0; i < m_systemTables.Count && _result; i++)
            {
                if (!transaction.TransactionTableExists(m_systemTables[i].TableName))
                {
                    // An empty company code makes the physical name the plain table name.
                    _result = m_systemTables[i].CreateTable(string.Empty, transaction);
                }
            }

            if (_result)
            {
                _result = transaction.CommitTransaction();
            }
            else
            {
                transaction.RollbackTransaction();
            }

            return _result;
        }

        /// <summary>
        /// Creates every non-obsolete table in the caller's transaction, in list order; committing
        /// or rolling back is left to the caller.
        /// </summary>
        public bool CreateTables(string companyId, IDB transaction)
        {
            bool _result = true;
            List<DbTable> _tablesToCreate = m_tables.Where(t => !t.IsObsolete).ToList();
            // The loop body is empty: the increment clause creates table _current and then
            // advances, and the condition checks that result before the next table. With no tables
            // the result stays true.
            for (int _current = 0; _result && _current < _tablesToCreate.Count; _result = _tablesToCreate[_current].CreateTable(companyId, transaction), _current++) ;
            return _result;
        }

        public bool CreateStoredProcedures(string code, IDB transaction)
        {
            bool _result = true;
            // The query is lazy, so Count() and each ElementAt call run every factory again; the
            // factories are asked once per condition check and once per lookup.
            var _storedProceduresToCreate = GetStoredProceduresFromFactories(IDB.CurrentServer).Where(procedure => !procedure.IsObsolete);
            for (int _current = 0; _result && _current < _storedProceduresToCreate.Count(); _current++)
            {
                // On other server types the loop only counts, and the result stays true.
                if (IDB.CurrentServer == ServerType.SqlServer || IDB.CurrentServer == ServerType.PostgreSQL)
                {
                    _result = _storedProceduresToCreate.ElementAt(_current).CreateOrUpdateStoredProcedure(transaction, code);
                }
            }
            return _result;
        }

        /// <summary>
        /// Drops the non-obsolete procedures in the caller's transaction, with the same repeated
        /// enumeration as CreateStoredProcedures.
        /// </summary>
        public bool DropProcedures(string code, IDB transaction)
        {
            bool _result = true;
            var _storedProceduresToDrop = GetStoredProceduresFromFactories(IDB.CurrentServer).Where(procedure => !procedure.IsObsolete);
            for (int _current = 0; _result && _current < _storedProceduresToDrop.Count(); _current++)
            {
                // Procedures are only dropped on SQL Server and PostgreSQL, where they are created.
                if (IDB.CurrentServer == ServerType.SqlServer || IDB.CurrentServer == ServerType.PostgreSQL)
                {
                    _result = _storedProceduresToDrop.ElementAt(_current).DropStoredProcedure(transaction, code);
                }
            }
            return _result;
        }

        public bool CreateStoredProceduresFromVersion(string code, double currentVersion, IDB transaction)
        {
            bool _result = true;
            // Only procedures that VersionUpperThan places above the company's stored version on
            // their current version are created or updated.
            var _storedProceduresToCreate = GetStoredProceduresFromFactories(IDB.CurrentServer)
                .Where(procedure => !procedure.IsObsolete && procedure.VersionUpperThan(VersionableExtensions.CurrentVersionSelector, currentVersion));

            for (int _current = 0; _result && _current < _storedProceduresToCreate.Count(); _current++)
            {
                // As in CreateStoredProcedures, procedures are only made on SQL Server and
                // PostgreSQL.
                if (IDB.CurrentServer == ServerType.SqlServer || IDB.CurrentServer == ServerType.PostgreSQL)
                {
                    _result = _storedProceduresToCreate.ElementAt(_current).CreateOrUpdateStoredProcedure(transaction, code);
                }
            }
            return _result;
        }

        /// <summary>
        /// Lazy iterator: each enumeration calls every factory again, in factory order, and yields
        /// whatever the factory returns for that server.
        /// </summary>
        public IEnumerable<IStoredProcedure> GetStoredProceduresFromFactories(ServerType server)
        {
            foreach (IStoredProcedureFactory factory in m_storedProcedureFactories)
            {
                yield return factory.GetStoredProcedure(server);
            }
        }

        public bool CreateScripts(string code, IDB transaction)
        {
            bool _result = true;
            // Same pattern as CreateStoredProcedures, except that null scripts are skipped.
            var _scriptsToCreate = GetScriptsFromFactories(IDB.CurrentServer).Where(script => script != null && !script.IsObsolete);
            for (int _current = 0; _result && _current < _scriptsToCreate.Count(); _current++)
            {
                if (IDB.CurrentServer == ServerType.SqlServer || IDB.CurrentServer == ServerType.PostgreSQL)
                {
                    _result = _scriptsToCreate.ElementAt(_current).CreateOrUpdateScript(transaction, code);
                }
            }

            return _result;
        }

        public bool DropScripts(string code, IDB transaction)
        {
            bool _result = true;
            var _scriptsToDrop = GetScriptsFromFactories(IDB.CurrentServer).Where(script => script != null && !script.IsObsolete);
            // This loop drops on any server type; the empty-body for loop drops script _current in
            // its increment and stops after the first false.
            for (int _current = 0; _result && _current < _scriptsToDrop.Count(); _result = _scriptsToDrop.ElementAt(_current).DropScript(transaction, code), _current++) ;
            return _result;
        }

        public bool CreateScriptsFromVersion(string code, double currentVersion, IDB transaction)
        {
            bool _result = true;
            // ToList makes the factories run once here, so the loop indexes a fixed list.
            var _scriptsToCreate = GetScriptsFromFactories(IDB.CurrentServer).Where(script => script != null && !script.IsObsolete && script.VersionUpperThan(VersionableExtensions.CurrentVersionSelector, currentVersion)).ToList();
            for (int _current = 0; _result && _current < _scriptsToCreate.Count; _result = _scriptsToCreate.ElementAt(_current).CreateOrUpdateScript(transaction, code), _current++) ;

            return _result;
        }

        public IEnumerable<IScript> GetScriptsFromFactories(ServerType server)
        {
            foreach (IScriptFactory factory in m_scriptFactories)
            {
                yield return factory.GetScript(server);
            }
        }

        /// <summary>
        /// Crea las tablas de una empresa correpondientes a la versión especificada (de la versión establecida a la actual)
        /// </summary>
        /// <param name="companyId">ID de la empresa para los que se desean crear la tablas</param>
        /// <param name="transaction">Transacción a realizar</param>
        /// <param name="version">Versión inicial</param>
        /// <returns></returns>
        public bool CreateTablesFromVersion(string companyId, IDB transaction, double version)
        {
            bool _result = true;
            for (int i = 0; _result && i < m_tables.Count; i++)
            {
                // A table obsoleted in a version above the starting one is still built, one
                // obsoleted at or below it is skipped: starting at 1.0, a table obsoleted in 2.0
                // is created, one obsoleted in 0.9 is not.
                if (!m_tables[i].IsObsolete || m_tables[i].IsObsolete && m_tables[i].ObsoletedInVersion > version)
                {
                    _result = m_tables[i].CreateFromVersionTable(companyId, version, true, transaction);
                }
            }

            return _result;
        }

        /// <summary>
        /// Crea las tablas de un grupo determinado de una empresa correpondientes a la versión especificada (de la versión establecida a la actual)
        /// </summary>
        /// <param name="companyId">ID de la empresa para los que se desean crear la tablas</param>
        /// <param name="transaction">Transacción a realizar</param>
        /// <param name="version">Versión inicial</param>
        /// <returns></returns>
        public bool CreateGroupTablesFromVersion(string companyId, DbGroup dbGroup, IDB transaction, double version)
        {
            bool _result = true;
            // Unlike CreateTables, this group filter keeps obsolete tables, and the version test
            // below then decides for each one.
            List<DbTable> _tables = m_tables.Where(t => t.DatabaseGroup == dbGroup).ToList();

            for (int i = 0; _result && i < _tables.Count; i++)
            {
                if (!_tables[i].IsObsolete || _tables[i].IsObsolete && _tables[i].ObsoletedInVersion > version)
                {
                    _result = _tables[i].CreateFromVersionTable(companyId, version, true, transaction);
                }
            }

            return _result;
        }


        /// <summary>
        /// Elimina las tablas de una empresa correpondientes a la versión especificada (de la versión establecida a la actual)
        /// </summary>
        /// <param name="companyId">ID de la empresa para los que se desean crear la tablas</param>
        /// <param name="transaction">Transacción a realizar</param>
        /// <param name="version">Versión inicial</param>
        /// <returns></returns>
        public bool DeleteTablesFromVersion(string companyId, IDB transaction, double version)
        {
            bool _result = true;
            for (int i = 0; _result && i < m_tables.Count; i++)
            {
                // Uses the same filter as CreateTablesFromVersion but drops, stopping at the first
                // failure so the remaining tables are left in place.
                if (!m_tables[i].IsObsolete || m_tables[i].IsObsolete && m_tables[i].ObsoletedInVersion > version)
                {
                    _result = m_tables[i].DropTable(companyId, transaction);
                }
            }

            return _result;
        }

        public bool DeleteGroupTablesFromVersion(string companyId, DbGroup dbGroup, IDB transaction, double version)
        {
            bool _result = true;
            // Same version filter and stop-on-failure rule as DeleteTablesFromVersion, limited to
            // one group.
            List<DbTable> _tables = m_tables.Where(t => t.DatabaseGroup == dbGroup).ToList();

            for (int i = 0; _result && i < _tables.Count; i++)
            {
                if (!_tables[i].IsObsolete || _tables[i].IsObsolete && _tables[i].ObsoletedInVersion > version)
                {
                    _result = _tables[i].DropTable(companyId, transaction);
                }
            }

            return _result;
        }

        /// <summary>
        /// Crea las tablas de una empresa correpondientes a la versión especificada (de la versión establecida a la actual) para aquellas tablas obsoletas del recorte estándar
        /// </summary>
        /// <param name="companyId">ID de la empresa para los que se desean crear la tablas</param>
        /// <param name="transaction">Transacción a realizar</param>
        /// <param name="version">Versión actual que se utilizará como filtro de búsqueda</param>
        /// <returns></returns>
        public bool CreateObsoletedTables(string companyId, IDB transaction, double version)
        {
            bool _result = true;
            for (int _current = 0; _result && _current < m_tables.Count; _current++)
            {
                // Only tables that are obsolete and were obsoleted after the given version are
                // created here.
                if (m_tables[_current].IsObsolete && m_tables[_current].ObsoletedInVersion > version)
                {
                    _result = m_tables[_current].CreateTable(companyId, transaction);
                }
            }
            return _result;
        }

        /// <summary>
        /// Unlike the create methods, this loop does not stop on a failure: every table is tried,
        /// and the result is false when any of them failed.
        /// </summary>
        public bool DropTables(string companyId, IDB transaction)
        {
            bool _result = true;
            for (int i = 0; i < m_tables.Count; i++)
            {
                // The drop call comes before && so that it still runs after an earlier failure.
                _result = m_tables[i].DropTable(companyId, transaction) && _result;
            }

            return _result;
        }

        /// <summary>
        /// Same keep-going rule as the overload above, over a list chosen by the caller.
        /// </summary>
        public bool DropTables(string companyId, IDB transaction, List<DbTable> listDbTable)
        {
            bool _result = true;
            for (int i = 0; i < listDbTable.Count; i++)
            {
                _result = listDbTable[i].DropTable(companyId, transaction) && _result;
            }

            return _result;
        }

        public bool DropTable(string companyId, IDB transaction, DbTable table)
        {
            return table.DropTable(companyId, transaction);
        }

        /// <summary>
        /// Upgrades every company in EMPRESAS synchronously, one at a time, and stops at the first
        /// company that fails; an error reading the company list is thrown instead of returned.
        /// </summary>
        public bool UpdateDatabase()
        {
            bool _result = true;
            using (IDB idb = IDB.Create("SELECT * FROM EMPRESAS" ))
            {
                while (idb.Read() && _result)
                {
                    double _dblCompanyVersion = idb.GetString("UltimaVersion").ToDouble();
                    _result = UpdateVersionSynchronous(idb.GetString("Codigo"), _dblCompanyVersion);
                }

                if (idb.HasErrors)
                {
                    throw new DatabaseConnectionErrorException(IDB.Err.Description);
                }
            }

            return _result;
        }

        /// <summary>
        /// A null companyId means the system tables. Otherwise it runs company tables, then
        /// procedures, then scripts, each in its own transaction, so a failure in a later step
        /// leaves the earlier steps committed.
        /// </summary>
        public bool UpdateVersionSynchronous(string companyId, double currentVersion)
        {
            bool _result = true;
            if (companyId == null)
            {
                _result = LaunchSystemTablesUpdate(currentVersion);
            }
            else
            {
                try
                {
                    _result = LaunchCompanyTablesUpdate(companyId, currentVersion);
                    if (_result)
                    {                        
                        _result = LaunchStoredProceduresUpdate(companyId, currentVersion);
                    }

                    if (_result)
                    {                        
                        _result = LaunchScriptsUpdate(companyId, currentVersion);
                    }
                }
                catch
                {
                    // Any exception becomes false; unlike the background path, its message is not
                    // stored in IDB.Err.
                    _result = false;
                }
            }
            return _result;
        }

        /// <summary>
        /// Runs the same steps as UpdateVersionSynchronous on a new BackgroundWorker and returns at
        /// once; the outcome is seen only through the error box and UpdateDatabaseFinished. Calling
        /// it again while a worker runs overwrites m_bw.
        /// </summary>
        public void UpdateVersion(string companyId, double currentVersion)
        {
            m_bw = new BackgroundWorker
            {
                WorkerReportsProgress = true
            };
            m_bw.DoWork += new DoWorkEventHandler(m_bw_DoWork);
            m_bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(m_bw_RunWorkerCompleted);
            m_bw.ProgressChanged += new ProgressChangedEventHandler(m_bw_ProgressChanged);

            // The handlers are attached before the start, so no event is raised before they are in
            // place.
            m_bw.RunWorkerAsync(new UpdateTableArguments { CurrentVerion = currentVersion, CompanyId = companyId });
        }

        /// <summary>
        /// Synchronous system-table update that shows IDB.Err.Description in a message box on
        /// failure.
        /// </summary>
        public bool UpdateSystemTables(double currentVersion)
        {
            bool _result = LaunchSystemTablesUpdate(currentVersion);

            if (!_result)
            {
                MessageBox.Show(IDB.Err.Description, m_applicationName, MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }

            return _result;
        }

        /// <summary>
        /// Pads stored versions shorter than five characters on the right with zeros, for example
        /// 1.2 becomes 1.200, matching the padding used when a version is written. The result is
        /// false when any Save failed.
        /// </summary>
        public bool FixDatabaseVersionIfNeeded()
        {
            IDB companies = IDB.Create("SELECT * FROM EMPRESAS");
            bool _result = true;
            while (companies.Read())
            {
                string _version = companies.GetString("UltimaVersion");
                if (_version.Length < 5)
                {
                    _version = _version.PadRight(5, '0');
                    // Quotes in the company code are doubled so it fits in the SQL string literal;
                    // Save comes before && so one failure does not stop the later rows.
                    _result = IDB.Save("EMPRESAS", new string[] { "UltimaVersion" }, new string[] { _version }, string.Format("Codigo='{0}'", companies.GetString("Codigo")?.Replace("'", "''"))) && _result;
                }
            }

            companies.CloseReader();
            return _result;
        }

        /// <summary>
        /// Brings the system tables up to the current definitions in one transaction. Each table
        /// whose current version is above the stored one goes through dropping its key, creation or
        /// added columns, and rebuilding the key; a second pass drops columns. Any failure rolls
        /// back everything.
        /// </summary>
        protected bool LaunchSystemTablesUpdate(double currentVersion)
        {
            bool _result = true;
            DbTable[] _systemTablesToUpdate = m_systemTables.Where(table => table.VersionUpperThan(VersionableExtensions.CurrentVersionSelector, currentVersion)).ToArray();
            IDB systemTransaction = IDB.Create();
            for (int i = 0; i < _systemTablesToUpdate.Length && _result; i++)
            {
                DbTable _currentTable = _systemTablesToUpdate[i];
                bool _tableExists = systemTransaction.TransactionTableExists(_currentTable.TableName);
                if (_tableExists)
                {
                    // The primary key of an existing table is dropped before its columns change
                    // and rebuilt after them; tables created in this run skip both steps.
                    _result = _currentTable.DropPrimaryKey(String.Empty, systemTransaction, currentVersion);
                }
                if (_result)
                {
                    // A table whose creation version is above the stored one is new for this
                    // database and is created only when absent; any other table gets just the
                    // columns added since the stored version.
                    if (_currentTable.VersionUpperThan(VersionableExtensions.CreationVersionSelector, currentVersion))
                    {
                        if (!_tableExists)
                        {
                            _result = _currentTable.CreateTable(String.Empty, systemTransaction);
                        }
                    }
                    else
                    {
                        _result = _currentTable.AddColumns(String.Empty, systemTransaction, currentVersion);
                    }
                }
                if (_result && _tableExists)
                {
                    _result = _currentTable.RebuildPrimaryKey(String.Empty, systemTransaction, currentVersion);
                }
            }

            for (int i = 0; i < _systemTablesToUpdate.Length && _result; i++)
            {
                DbTable _currentTable = _systemTablesToUpdate[i];

                // Column drops run in their own pass, after every table has been created or
                // altered.
                if (_currentTable.VersionLowerThan(VersionableExtensions.CreationVersionSelector, currentVersion, true))
                {
                    _result = _currentTable.DropColumns(String.Empty, systemTransaction, currentVersion);
                }
            }

            if (_result)
            {
                _result = systemTransaction.CommitTransaction();
            }

            // Also runs when the commit itself fails.
            if (!_result)
            {
                systemTransaction.RollbackTransaction();
            }

            return _result;
        }

        private bool LaunchStoredProceduresUpdate(string companyId, double currentVersion)
        {
            bool _result = true;
            // Runs in its own transaction, committed apart from the table update that came before
            // it.
            IDB transaction = IDB.Create();
            // Procedures made obsolete after the company's version are dropped before the new
            // ones are made.
            List<IStoredProcedure> _obsoleteProcedures = GetStoredProceduresFromFactories(IDB.CurrentServer).Where(procedure => procedure.IsObsolete && procedure.ObsoletedInVersion > currentVersion ).ToList();
            for (int i = 0; _result && i < _obsoleteProcedures.Count; i++)
            {
                _result = _obsoleteProcedures[i].DropStoredProcedure(transaction, companyId);
            }

            if (_result)
            {
                // Uses the same transaction as the drops above, so drops and creations commit or
                // roll back together.
                _result = CreateStoredProceduresFromVersion(companyId, currentVersion, transaction);
            }

            if (_result)
            {
                _result = transaction.CommitTransaction();
            }

            if (!_result)
            {
                transaction.RollbackTransaction();
            }

            return _result;
        }

        /// <summary>
        /// Mirrors LaunchStoredProceduresUpdate for scripts: drops scripts obsoleted after the
        /// stored version, then creates or updates newer ones, all in one transaction.
        /// </summary>
        private bool LaunchScriptsUpdate(string companyId, double currentVersion)
        {
            bool _result = true;
            IDB transaction = IDB.Create();
            List<IScript> _obsoleteScripts = GetScriptsFromFactories(IDB.CurrentServer).Where(script => script != null && script.IsObsolete && script.ObsoletedInVersion > currentVersion).ToList();
            for (int i = 0; _result && i < _obsoleteScripts.Count; i++)
            {
                _result = _obsoleteScripts[i].DropScript(transaction, companyId);
            }

            if (_result)
            {
                _result = CreateScriptsFromVersion(companyId, currentVersion, transaction);
            }

            if (_result)
            {
                _result = transaction.CommitTransaction();
            }

            if (!_result)
            {
                transaction.RollbackTransaction();
            }

            return _result;
        }

        /// <summary>
        /// Raises the finished event, then disposes of the worker and clears m_bw so that later
        /// synchronous runs report no progress.
        /// </summary>
        private void m_bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (UpdateDatabaseFinished != null)
                UpdateDatabaseFinished(this, new EventArgs());
            m_bw?.Dispose();
            m_bw = null;
        }

        /// <summary>
        /// Runs on the worker thread, and the error box is shown from here rather than from the
        /// completed handler.
        /// </summary>
        private void m_bw_DoWork(object sender, DoWorkEventArgs e)
        {
            bool _result = true;

            try
            {
                if (((UpdateTableArguments)e.Argument).CompanyId == null)
                {
                    _result = LaunchSystemTablesUpdate(((UpdateTableArguments)e.Argument).CurrentVerion);
                }
                else
                {
                    _result = LaunchCompanyTablesUpdate(((UpdateTableArguments)e.Argument).CompanyId, ((UpdateTableArguments)e.Argument).CurrentVerion);
                    if (_result)
                    {
                        _result = LaunchStoredProceduresUpdate(((UpdateTableArguments)e.Argument).CompanyId, ((UpdateTableArguments)e.Argument).CurrentVerion);
                    }

                    if (_result)
                    {
                        _result = LaunchScriptsUpdate(((UpdateTableArguments)e.Argument).CompanyId, ((UpdateTableArguments)e.Argument).CurrentVerion);
                    }
                }
            }
            catch (Exception error)
            {
                _result = false;
                // The stack trace is kept with the message so the box shows where the exception
                // came from.
                IDB.Err.Description = error.Message + "\n\n" + error.StackTrace;
            }

            if (!_result)
            {
                MessageBox.Show(IDB.Err.Description, "Database update", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }

        }

        private void m_bw_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Passes on the UserState set in LaunchCompanyTablesUpdate; any other state arrives as
            // null through the as cast.
            if (UpdateDatabaseProgress != null)
                UpdateDatabaseProgress(this, e.UserState as UpdateDatabaseProgressEventArgs);
        }

        /// <summary>
        /// Brings one company's tables to the current definitions in one transaction: renames,
        /// creation or added columns with key rebuild, update methods, column drops, drops of
        /// tables obsoleted since the stored version, and finally the new version written to
        /// EMPRESAS. Nothing is committed unless every step succeeds.
        /// </summary>
        protected virtual bool LaunchCompanyTablesUpdate(string companyId, double currentVersion)
        {
            bool _result = true;
            IDB transaction = IDB.Create();
            // Renames run first, so the checks below, which use the current TableName, find the
            // renamed tables.
            DbTable[] _tablesToChangeName = m_tables.Where(table => table.VersionUpperThan(VersionableExtensions.NameVersionSelector, currentVersion)).ToArray();

            for (int i = 0; _result && i < _tablesToChangeName.Length; i++)
            {
                _tablesToChangeName[i].ChangeTableName(transaction, companyId, currentVersion);
            }

            DbTable[] _tablesToCreateAlter = m_tables.Where(table => table.VersionUpperThan(VersionableExtensions.CurrentVersionSelector, currentVersion)).ToArray();

            for (int i = 0; i < _tablesToCreateAlter.Length && _result; i++)
            {
                DbTable _currentTable = _tablesToCreateAlter[i];

                // The physical name is the table name followed by the company code.
                bool _tableExists = transaction.TransactionTableExists(_currentTable.TableName + companyId);
                if (_tableExists)
                {
                    _result = _currentTable.DropPrimaryKey(companyId, transaction, currentVersion);

                }
                if (_result)
                {
                    if (_currentTable.VersionUpperThan(VersionableExtensions.CreationVersionSelector, currentVersion))
                    {
                        if (!_tableExists)
                        {
                            _result = _currentTable.CreateTable(companyId, transaction);

                            // InsertUpdateMethod, when set, runs only right after this run creates
                            // the table.
                            if (_result && _currentTable.InsertUpdateMethod != null)
                            {
                                _result = _currentTable.InsertUpdateMethod(companyId, transaction);
                            }
                        }
                    }
                    else
                    {
                        _result = _currentTable.AddColumns(companyId, transaction, currentVersion);
                    
                    }
                }

                if (_result)
                {
                    if (_tableExists)
                    {
                        _result = _currentTable.RebuildPrimaryKey(companyId, transaction, currentVersion);
                    }

                }

                if (_result)
                {
                    // Both passes report against twice the table count, this one first: with 4
                    // tables the reports are 1/8, 2/8, 3/8 and 4/8.
                    m_bw?.ReportProgress(0, new UpdateDatabaseProgressEventArgs(_tablesToCreateAlter.Length * 2, i + 1));
                }
            }

            for (int i = 0; i < _tablesToCreateAlter.Length && _result; i++)
            {
                DbTable _currentTable = _tablesToCreateAlter[i];

                // Update methods run in a pass of their own, after every table's structure is in
                // place and before any column is dropped, so they can still read columns that are
                // about to go.
                if (_currentTable.UpdateMethod != null)
                {
                    _result = _currentTable.UpdateMethod(companyId, transaction);
                }

                if (!_result)
                {
                    MessageBox.Show(i.ToString());
                }
            }

            for (int i = 0; i < _tablesToCreateAlter.Length && _result; i++)
            {
                DbTable _currentTable = _tablesToCreateAlter[i];

                if (_currentTable.VersionLowerThan(VersionableExtensions.CreationVersionSelector, currentVersion, true))
                {
                    _result = _currentTable.DropColumns(companyId, transaction, currentVersion);
                }

                if (_result)
                {
                    // This pass goes on from the first: with 4 tables it sends 5/8, 6/8, 7/8 and
                    // 8/8.
                    m_bw?.ReportProgress(0, new UpdateDatabaseProgressEventArgs(_tablesToCreateAlter.Length * 2, _tablesToCreateAlter.Length + i + 1));
                }
            }

            // A table is dropped when it is obsolete, its obsoleting version is above the stored
            // one and it still exists for this company.
            Func<DbTable, bool> ShouldDropTable = t => (t.IsObsolete && t.VersionUpperThan(VersionableExtensions.ObsoletedInVersionSelector, currentVersion) && transaction.TransactionTableExists(t.TableName + companyId));

            DbTable[] tablesObsoletteToDrop = m_tables.Where(t => ShouldDropTable(t)).ToArray();

            for (int i = 0; _result && i < tablesObsoletteToDrop.Length; i++)
            {
                DbTable _currentTable = tablesObsoletteToDrop[i];

                // The test is repeated right before each drop, with a fresh existence check inside
                // the transaction.
                if (ShouldDropTable(_currentTable))
                {
                    _result = transaction.TransactionalNonQuery("DROP TABLE " + _currentTable.TableName + companyId);
                }
            }

            if (_result)
            {
                // The new version is LastVersionString padded to five characters, for example 1.3
                // stored as 1.300; quotes in the company code are doubled for the SQL literal.
                _result = transaction.TransactionSave("EMPRESAS", new string[] { "UltimaVersion" }, new string[] { this.LastVersionString.PadRight(5, '0') }, "Codigo = '" + companyId?.Replace("'", "''") + "'");
            }

            if (_result)
            {
                _result = transaction.CommitTransaction();
            }

            if (!_result)
            {
                transaction.RollbackTransaction();
            }
            return _result;
        }
        #endregion Private Methods

        #region Properties

        /// <summary>
        /// Returns the live list rather than a copy, so changes made by callers affect every later
        /// operation.
        /// </summary>
        public List<DbTable> Tables
        {
            get
            {
                return m_tables;
            }
        }

        public List<DbTable> SystemTables
        {
            get
            {
                return m_systemTables;
            }
        }

        /// <summary>
        /// Highest current version among tables, system tables, procedures and scripts for the
        /// current server; tables at 2.1, a procedure at 2.3 and a script at 2.2 give 2.3.
        /// </summary>
        public double CurrentVersion
        {
            get
            {
                double tablesVersion = VersionableExtensions.MaxVersion(m_tables.Concat(m_systemTables), VersionableExtensions.CurrentVersionSelector);
                if (m_storedProcedureFactories.Count > 0)
                {
                    double storedProceduresFactoryMaxVersion = m_storedProcedureFactories.Max((factory) => VersionableExtensions.CurrentVersionSelector(factory.GetStoredProcedure(IDB.CurrentServer)));

                    if (storedProceduresFactoryMaxVersion > tablesVersion)
                    {
                        tablesVersion = storedProceduresFactoryMaxVersion;
                    }
                }

                if (m_scriptFactories.Count > 0)
                {
                    // A factory that returns no script counts as the highest value found so far
                    // and so cannot raise the result.
                    double scriptFactoryMaxVersion = m_scriptFactories.Max((factory) => factory.GetScript(IDB.CurrentServer)?.CurrentVersion ?? tablesVersion);

                    if (scriptFactoryMaxVersion > tablesVersion)
                    {
                        tablesVersion = scriptFactoryMaxVersion;
                    }
                }

                return tablesVersion;
            }
            set
            {

            }
        }

        /// <summary>
        /// Text form of CurrentVersion that the company table update writes to UltimaVersion.
        /// </summary>
        public string LastVersionString
        {
            get
            {
                // The comma is replaced with a dot so that cultures using a decimal comma still
                // store a dot, for example 1,3 becomes 1.3. A whole version keeps one decimal, so
                // 1 is written 1.0 and padded to 1.000, not 10000.
                return CurrentVersion.ToString("0.0##").Replace(',', '.');
            }
        }

        /// <summary>
        /// Caption for the error box of UpdateSystemTables.
        /// </summary>
        public string ApplicationName
        {
            get
            {
                return m_applicationName;
            }
            set
            {
                m_applicationName = value;
            }
        }

        /// <summary>
        /// Version of the client program that works on the database
        /// </summary>
        public double ClientVersion
        {
            get
            {
                return m_clientVersion;
            }
            set
            {
                m_clientVersion = value;
            }
        }

        public bool IgnoreDefaults
        {
            get
            {
                return m_ignoreDefaults;
            }
            set
            {
                m_ignoreDefaults = value;
            }
        }

        #endregion Properties
    }
}
