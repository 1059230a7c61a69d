/*
 * Defines the abstract base from which table definitions derive. It holds a list of versioned
 * DBColumn entries, optional earlier table names and insert/update hooks, and turns them into DDL
 * for MySQL, SQL Server, PostgreSQL or Oracle according to the static IDB.CurrentServer. Each
 * physical table is named by appending a company identifier to the table name, so one definition
 * serves many per-company copies. Creation builds a CREATE TABLE from the chosen columns, then
 * adds indexes, then Oracle sequences and triggers, then optional default rows. Upgrade methods
 * take the version a database is at and rename the table, add, rename, convert or drop columns,
 * and drop or rebuild the primary key. Every operation reports success as a bool, stops its own
 * chain of statements at the first failure, and runs either on a given IDB transaction or, where
 * the method allows a null one, through the static IDB calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Data;
using System.IO;
using System.Data.OleDb;
using MySql.Data.MySqlClient;
using System.Data.SqlClient;
using System.Data.SQLite;
using Npgsql;
using System.Data.OracleClient;
using System.Text;
using System.Linq;
using DB.Clases;
using System.Windows.Forms;
using BD;

namespace BD
{
    /// <summary>
    /// Clase general de definición de tablas de base de datos
    /// </summary>
    /// <remarks>Todas las definiciones de tablas descienden de esta clase</remarks>
    public abstract class DbTable : IVersionable, IObsoletedVersionable, IExtendedVersionable
    {
        /// <summary>Si la tabla está obsoleta </summary>
        protected bool m_IsObsolete = false;
        /// <summary>Versión en la que se volvio obsoleta</summary>
        protected double m_ObsoletedInVersion = 0;
        /// <summary>Lista de columnas de la tabla</summary>
        protected List<DBColumn> m_columns;
        /// <summary>Nombre de la tabla</summary>
        protected string m_tableName;
        /// <summary>Nombre de la tabla abreviado, lo usamos para tablas con muy largos nombres y limitaciones con oracle</summary>
        protected string m_ShortTableName = null;
        /// <summary>
        /// Earlier and current names of the table, each tagged with the version from which it
        /// applies. When null, GetOldTableName returns m_tableName and NameVersion falls back to
        /// CreationVersion; when set, it must hold at least one entry, since Max throws on an empty
        /// sequence.
        /// </summary>
        protected IList<DBTableName> m_tableNames;
        /// <summary>Filtro que se propaga a las sentencias sql que usan esta tabla</summary>
        protected object m_filter;
        /// <summary>Función que actualiza los valores por defecto</summary>
        protected InsertDefaults m_insertDefaultsMethod = null;
        /// <summary>Función que inserta registros no guardados en la base de datos</summary>
        protected InsertDefaults m_insertUpdateMethod = null;
        /// <summary>Método de actualización de la tabla</summary>
        protected UpdateMethod m_updateMethod = null;

        /// <summary>
        /// Grupo al que pertenece una tabla
        /// </summary>
        public abstract DbGroup DatabaseGroup
        {
            get;
        }

        /// <summary>
        /// Accesor a la lista d e columnas de la tabla
        /// </summary>
        public List<DBColumn> Columns
        {
            get
            {
                // Returns the live list itself, so callers that add or remove columns change what
                // every later DDL method in this class sees.
                return m_columns;
            }
            set
            {
                m_columns = value;
            }
        }

        /// <summary>
        /// Columnas de la típica versión 1.00
        /// </summary>
        /// <remarks>Esta tabla en la versión 1.00 puede no tener algunas columnas de tablas hijos</remarks>
        public List<DBColumn> DefaultColumns
        {
            get
            {
                // Compares CurrentVersion to 1.00 exactly as a double, so a column at 1.0 is
                // included and one at 1.01 is not; FindAll returns a new list each time.
                return m_columns.FindAll(delegate(DBColumn x) { return x.CurrentVersion == 1.00; });
            }
        }

        /// <summary>
        /// Accesor al método de actualización por defecto
        /// </summary>
        public InsertDefaults InsertDefaultsMethod
        {
            // Hook run by CreateTableIndexesAndPK after the table, indexes and sequences exist,
            // unless defaults are ignored; its false result becomes the creation result.
            get
            {
                return m_insertDefaultsMethod;
            }
            set
            {
                m_insertDefaultsMethod = value;
            }
        }

        /// <summary>
        /// Accesor al método de actualización "InsertUpdate"
        /// </summary>
        public InsertDefaults InsertUpdateMethod
        {
            get
            {
                return m_insertUpdateMethod;
            }
            set
            {
                m_insertUpdateMethod = value;
            }
        }

        /// <summary>
        /// Modo de actualización de la tabla
        /// </summary>
        public UpdateMethod UpdateMethod
        {
            get
            {
                return m_updateMethod;
            }
            set
            {
                m_updateMethod = value;
            }
        }

        /// <summary>
        /// Highest version at which anything about this table changed, taken from its names or its
        /// columns.
        /// </summary>
        public double CurrentVersion
        {
            get
            {
                double nameVersion = (m_tableNames != null) ? m_tableNames.Max(delegate(DBTableName table) { return table.Version; }) : CreationVersion;
                // For each column this takes either its CurrentVersion or its ObsoletedInVersion,
                // depending on the VersionUpperThan check of one against the other, then keeps the
                // largest across all columns. m_columns must not be empty.
                double maxColumnVersion = m_columns.Max(delegate(DBColumn column)
                {
                    return (column.VersionUpperThan(VersionableExtensions.CurrentVersionSelector, column.ObsoletedInVersion, false)) ?
                        column.CurrentVersion :
                        column.ObsoletedInVersion;
                });

                // Example: a name version of 2.0 and a column maximum of 2.5 give 2.5; the larger
                // of the two is returned.
                return (maxColumnVersion > nameVersion) ? maxColumnVersion : nameVersion;
            }
            // Assignments are discarded; the value is always derived from the names and columns.
            set
            {
                // no implementado
            }
        }

        public double NameVersion
        {
            get
            {
                // Starts from the earliest column version and replaces it with the highest name
                // Version when a name list exists, the same rule CurrentVersion applies to its
                // name part.
                double nameVersion = CreationVersion;

                if (m_tableNames != null)
                {
                    nameVersion =
                        m_tableNames.Max(delegate(DBTableName item) { return item.Version; });
                }

                return nameVersion;
            }
        }

        public double CreationVersion
        {
            get
            {
                // The table is taken to exist from its earliest column: columns at 1.0, 1.2 and
                // 2.0 give 1.0. Min throws if m_columns is empty.
                return m_columns.Min(delegate(DBColumn item) { return item.CurrentVersion; });
            }
        }

        /// <summary>
        /// m_columns must be assigned first, because nothing in this class creates the list.
        /// </summary>
        protected void AddColumn(DBColumn item)
        {
            m_columns.Add(item);
        }

        /// <summary>
        /// Finds the name in force at a given version. Among entries whose Version lies between 1
        /// and the requested version, the highest Version wins, and a tie goes to the later entry.
        /// Example: CLI at 1.0 and CUSTOMERS at 2.0 give CLI for version 1.5 and CUSTOMERS for 3.0.
        /// If no entry qualifies, the result stays empty.
        /// </summary>
        public string GetOldTableName(double version)
        {
            // Entries below 1 are never chosen, because the lower bound starts at 1 and only
            // rises.
            double currentNameVersion = 1;
            string oldTableName = string.Empty;

            if (m_tableNames != null)
            {
                foreach (DBTableName tableName in m_tableNames)
                {
                    if (tableName.Version <= version && tableName.Version >= currentNameVersion)
                    {
                        currentNameVersion = tableName.Version;
                        oldTableName = tableName.Name;
                    }
                }
            }
            else
            {
                oldTableName = m_tableName;
            }

            return oldTableName;
        }

        /// <summary>
        /// Renames the physical table from the name it had at currentVersion to m_tableName, both
        /// with companyId appended. It does nothing when the names match or the old table is
        /// missing. transaction is dereferenced, so it must not be null. Example on PostgreSQL with
        /// CLI at 1.0, CUSTOMERS at 2.0, version 1.5 and company 01: ALTER TABLE CLI01 RENAME TO
        /// CUSTOMERS01.
        /// </summary>
        public void ChangeTableName(IDB transaction, string companyId, double currentVersion)
        {
            string sql = string.Empty;
            string oldTableName = string.Empty;

            // The old name is resolved for the version the database is at, not for the latest
            // definition.
            oldTableName = GetOldTableName(currentVersion);

            if (oldTableName != m_tableName &&
                transaction.TransactionTableExists(oldTableName + companyId))
            {
                sql = GetChangeTableNameQuery(oldTableName + companyId, m_tableName + companyId);

                transaction.TransactionalNonQuery(sql);
            }
        }

        private string GetChangeTableNameQuery(string oldName, string newName)
        {
            string sql = string.Empty;

            // MySQL, Oracle, SQL Server and PostgreSQL each have their own rename statement.
            switch (IDB.CurrentServer)
            {
                case ServerType.PostgreSQL:
                    sql = string.Format("ALTER TABLE {0} RENAME TO {1}", oldName, newName);
                    break;
                case ServerType.MySql:
                    sql = string.Format("RENAME TABLE {0} TO {1}", oldName, newName);
                    break;
                case ServerType.Oracle:
                    sql = string.Format("RENAME {0} TO {1}", oldName, newName);
                    break;
                case ServerType.SqlServer:
                    // sp_rename takes both names as quoted strings rather than as identifiers.
                    sql = string.Format("EXEC sp_rename '{0}', '{1}'", oldName, newName);
                    break;
            }

            // Server types not listed in the switch, such as Access, return the empty string.
            return sql;
        }
        
        /// <summary>
        /// Inserta un registro en la tabla
        /// </summary>
        protected bool SaveValue(IDB transaction, string companyId, string[] fields, string[] values)
        {
            bool success;

            // A null transaction saves through the static IDB.Save outside any transaction;
            // otherwise the row joins the caller's transaction. Both write to m_tableName plus
            // companyId.
            if (transaction == null)
            {
                success = IDB.Save(m_tableName + companyId, fields, values);
            }
            else
            {
                success = transaction.TransactionSave(m_tableName + companyId, fields, values);
            }

            return success;
        }

        /// <summary>
        /// Obtiene la descripción de SQL del tipo de campo deseado para MySQL
        /// </summary>
        private string GetMySQLDataTypeDescription(DbType type, int length)
        {
            // Text maps to a fixed CHAR of the column length, Decimal to DECIMAL with zero
            // fraction digits, and Autonumeric to BIGINT AUTO_INCREMENT. A type not listed yields
            // an empty string.
            string desc = string.Empty;

            switch (type)
            {
                case DbType.Text:
                    desc = "CHAR(" + length.ToString() + ")";
                    break;
                case DbType.LongText:
                    desc = "TEXT";
                    break;
                case DbType.SmallInt:
                    desc = "SMALLINT";
                    break;
                case DbType.Int:
                    desc = "INT";
                    break;
                case DbType.TinyInt:
                    desc = "TINYINT";
                    break;
                case DbType.BigInt:
                    desc = "BIGINT";
                    break;
                case DbType.Float:
                    desc = "FLOAT";
                    break;
                case DbType.Binary:
                    desc = "BLOB";
                    break;
                case DbType.Autonumeric:
                    desc = "BIGINT AUTO_INCREMENT";
                    break;
                case DbType.Decimal:
                    // Example: a length of 12 gives DECIMAL(12,0).
                    desc = String.Format("DECIMAL({0},0)", length);
                    break;
            }

            return desc;
        }

        /// <summary>
        /// Obtiene la descripción de SQL del tipo de campo deseado para SQL Server
        /// </summary>
        private string GetSqlServerDataTypeDescription(DbType type, int length)
        {
            // Same mapping as for MySQL, except that Binary becomes IMAGE and Autonumeric uses
            // IDENTITY so that SQL Server generates the values.
            string desc = string.Empty;

            switch (type)
            {
                case DbType.Text:
                    desc = "CHAR(" + length.ToString() + ")";
                    break;
                case DbType.LongText:
                    desc = "TEXT";
                    break;
                case DbType.SmallInt:
                    desc = "SMALLINT";
                    break;
                case DbType.TinyInt:
                    desc = "TINYINT";
                    break;
                case DbType.Int:
                    desc = "INT";
                    break;
                case DbType.Float:
                    desc = "FLOAT";
                    break;
                case DbType.BigInt:
                    desc = "BIGINT";
                    break;
                case DbType.Binary:
                    desc = "IMAGE";
                    break;
                case DbType.Autonumeric:
                    desc = "BIGINT IDENTITY";
                    break;
                case DbType.Decimal:
                    desc = String.Format("DECIMAL({0},0)", length);
                    break;
            }

            return desc;
        }

        /// <summary>
        /// Obtiene la descripción de SQL del tipo de campo deseado para PostgreSQL
        /// </summary>
        private string GetPostgreSQLDataTypeDescription(DbType type, int length)
        {
            // PostgreSQL has no TINYINT, so TinyInt shares SMALLINT. Autonumeric becomes
            // BIGSERIAL, which creates its own sequence. PerformColumnTransformation also uses
            // this mapping directly.
            string desc = string.Empty;
            switch (type)
            {
                case DbType.Text:
                    desc = "CHAR(" + length.ToString() + ")";
                    break;
                case DbType.LongText:
                    desc = "TEXT";
                    break;
                case DbType.SmallInt:
                case DbType.TinyInt:
                    desc = "SMALLINT";
                    break;
                case DbType.Int:
                    desc = "INT";
                    break;
                case DbType.Float:
                    desc = "FLOAT";
                    break;
                case DbType.BigInt:
                    desc = "BIGINT";
                    break;
                case DbType.Binary:
                    desc = "BYTEA";
                    break;
                case DbType.Autonumeric:
                    desc = "BIGSERIAL";
                    break;
                case DbType.Decimal:
                    desc = String.Format("DECIMAL({0},0)", length);
                    break;
            }
            return desc;
        }

        /// <summary>
        /// Obtiene la descripción de SQL del tipo de campo deseado para Oracle
        /// </summary>
        private string GetOracleDataTypeDescription(DbType type, int length)
        {
            // Oracle gets no auto-increment type here. Autonumeric is a plain NUMBER(20) filled by
            // the sequence and trigger that CreateSequences adds, and LongText is capped at
            // VARCHAR2(4000).
            string desc = string.Empty;

            switch (type)
            {
                case DbType.Text:
                    // The Text length is doubled: a length of 10 gives CHAR(20).
                    desc = "CHAR(" + (length * 2).ToString() + ")";
                    break;
                case DbType.LongText:
                    desc = "VARCHAR2(4000)";
                    break;
                case DbType.SmallInt:
                    // Integer widths are given in decimal digits: SmallInt 3, TinyInt 2, Int 5,
                    // BigInt and Autonumeric 20.
                    desc = "NUMBER(3)";
                    break;
                case DbType.TinyInt:
                    desc = "NUMBER(2)";
                    break;
                case DbType.Int:
                    desc = "NUMBER(5)";
                    break;
                case DbType.BigInt:
                    desc = "NUMBER(20)";
                    break;
                case DbType.Float:
                    desc = "FLOAT";
                    break;
                case DbType.Binary:
                    desc = "BLOB";
                    break;
                case DbType.Autonumeric:
                    desc = "NUMBER(20)";
                    break;
                case DbType.Decimal:
                    desc = String.Format("DECIMAL({0},0)", length);
                    break;
            }

            return desc;
        }

        /// <summary>
        /// Obtiene la definición SQL del tipo de campo especificado
        /// </summary>
        /// <param name="column">Definición de la columna</param>
        /// <returns>Descripción del campo como se usa en SQL</returns>
        private string GetDataTypeDescription(DBColumn column, bool update = true)
        {
            // Starts from the server's bare type, then appends nullability and default clauses
            // whose order and rules differ on Oracle. A server outside the switch gets no type,
            // only the clauses.
            StringBuilder description = new StringBuilder();

            switch (IDB.CurrentServer)
            {
                case ServerType.MySql:
                    description.Append(GetMySQLDataTypeDescription(column.DataType, column.Length));
                    break;
                case ServerType.Oracle:
                    description.Append(GetOracleDataTypeDescription(column.DataType, column.Length));
                    break;
                case ServerType.SqlServer:
                    description.Append(GetSqlServerDataTypeDescription(column.DataType, column.Length));
                    break;
                case ServerType.PostgreSQL:
                    description.Append(GetPostgreSQLDataTypeDescription(column.DataType, column.Length));
                    break;
            }

            // On Oracle the DEFAULT clause comes before NOT NULL, primary key columns get no NOT
            // NULL of their own, and the update flag is ignored, so a default is always written.
            if (IDB.CurrentServer == ServerType.Oracle)
            {
                if (column.DefaultValue != null)
                {
                    // Only Text and LongText defaults are quoted: a default of N on a Text column
                    // gives DEFAULT 'N', while 0 on an Int column gives DEFAULT 0.
                    if (column.DataType != DbType.Text && column.DataType != DbType.LongText)
                    {
                        description.Append(" DEFAULT " + column.DefaultValue.ToString());
                    }
                    else
                    {
                        description.Append(" DEFAULT '" + column.DefaultValue.ToString() + "'");
                    }
                }

                if (column.IsNotNull && !column.IsPrimaryKey)
                {
                    description.Append(" NOT NULL");
                }
            }
            else
            {
                // On the other servers, primary key columns are always NOT NULL, even when
                // IsNotNull is false.
                if (column.IsNotNull || column.IsPrimaryKey)
                {
                    description.Append(" NOT NULL");
                }

                // Passing update as false leaves out the DEFAULT clause. ChangeMicrosoftColumn
                // does this and adds the default separately.
                if (update && column.DefaultValue != null)
                {
                    // Same quoting rule as in the Oracle branch.
                    if (column.DataType != DbType.Text && column.DataType != DbType.LongText)
                    {
                        description.Append(" DEFAULT " + column.DefaultValue.ToString());
                    }
                    else
                    {
                        description.Append(" DEFAULT '" + column.DefaultValue.ToString() + "'");
                    }
                }
            }

            return description.ToString();
        }

        /// <summary>
        /// Crea una tabla con las columnas definidas actualmente
        /// </summary>
        /// <param name="companyId">Identificador de la organización</param>
        public bool CreateTable(string companyId)
        {
            // Delegates with a null transaction, so the statements run through the static IDB
            // calls and default rows are inserted.
            return CreateTable(companyId, null);
        }

        /// <summary>
        /// Crea una tabla con las columnas definidas actualmente
        /// </summary>
        /// <param name="companyId">Identificador de la organización</param>
        /// <param name="transaction">IDB con la transacción activa</param>
        public bool CreateTable(string companyId, IDB transaction)
        {
            IEnumerable<DBColumn> activeColumns;
            // Uses every column not marked obsolete, whatever its version.
            this.GetCurrentActiveColumns(out activeColumns);

            // ignoreDefaults is false here, so InsertDefaultsMethod runs after creation when it is
            // set.
            return CreateTableIndexesAndPK(companyId, activeColumns, false, transaction);
        }

        /// <summary>
        /// Crea una tabla con las columnas definidas hasta una determinada versión
        /// </summary>
        /// <param name="companyId">Identificador de la organización</param>
        /// <param name="version">Versión hasta la que se tendrán en cuenta las columnas</param>
        public bool CreateFromVersionTable(string companyId, double version)
        {
            // This overload skips default rows and runs without a transaction.
            return this.CreateFromVersionTable(companyId, version, true, null);
        }

        /// <summary>
        /// Crea una tabla con las columnas definidas hasta una determinada versión
        /// </summary>
        /// <param name="companyId">Identificador de la organización</param>
        /// <param name="version">Versión hasta la que se tendrán en cuenta las columnas</param>
        /// <param name="transaction">IDB con la transacción activa</param>
        public bool CreateFromVersionTable(string companyId, double version, bool ignoreDefaults, IDB transaction)
        {
            IEnumerable<DBColumn> activeColumns;
            this.GetActiveForVersionColumns(version, out activeColumns);

            return this.CreateTableIndexesAndPK(companyId, activeColumns, ignoreDefaults, transaction);
        }

        private void GetCurrentActiveColumns(out IEnumerable<DBColumn> activeColumns)
        {
            // The Where is lazy, so the filter runs again each time the sequence is enumerated and
            // reflects m_columns at that moment.
            activeColumns = this.m_columns.Where(column => !column.IsObsolete);
        }

        private void GetActiveForVersionColumns(double version, out IEnumerable<DBColumn> activeColumns)
        {
            // A column qualifies when its CurrentVersion passes VersionLowerThan against version,
            // and it is either not obsolete or its ObsoletedInVersion passes VersionUpperThan
            // against version.
            activeColumns = this.m_columns.Where(column => column.VersionLowerThan(VersionableExtensions.CurrentVersionSelector, version, true) && (!column.IsObsolete || column.VersionUpperThan(VersionableExtensions.ObsoletedInVersionSelector, version, false)));
        }

        private bool CreateTableIndexesAndPK(string companyId, IEnumerable<DBColumn> activeColumns, bool ignoreDefaults, IDB transaction)
        {
            // With no columns there is nothing to create; this counts as success without any SQL
            // being run.
            if (activeColumns.Count() == 0)
            {
                return true;
            }

            bool success;
            string sql = this.BuildCreationQuery(companyId, activeColumns);

            // The order is table creation, then indexes, then sequences, then default rows. Each
            // later step runs only if every earlier one succeeded.
            if (transaction == null)
            {
                success = IDB.NonQuery(sql);
            }
            else
            {
                success = transaction.TransactionalNonQuery(sql);
            }

            if (success)
            {
                success = CreateIndexes(companyId, activeColumns, transaction);
            }

            // Every server collects these names, but only Oracle acts on them; CreateSequences
            // returns true for the others.
            string[] autonumericColumns = activeColumns.Where(column => column.DataType == DbType.Autonumeric).Select(column => column.Name).ToArray();
            for (int i = 0; success && i < autonumericColumns.Length; ++i)
            {
                success = CreateSequences(transaction, autonumericColumns[i], companyId);
            }

            // ignoreDefaults or a missing hook skips default rows. Otherwise the hook's result
            // becomes the overall result.
            if (success && !ignoreDefaults && m_insertDefaultsMethod != null)
            {
                success = m_insertDefaultsMethod(companyId, transaction);
            }

            return success;
        }

        /// <summary>
        /// Example on SQL Server for ORDERS, company 01, an Autonumeric primary key ID and a
        /// nullable Text NAME of length 20: CREATE TABLE ORDERS01 (ID BIGINT IDENTITY NOT NULL,
        /// NAME CHAR(20), CONSTRAINT PK_ORDERS01 PRIMARY KEY (ID)).
        /// </summary>
        private string BuildCreationQuery(string companyId, IEnumerable<DBColumn> activeColumns)
        {
            StringBuilder command = new StringBuilder();
            List<string> primaryKey = new List<string>();

            command.Append(string.Format("CREATE TABLE {0}{1} (", m_tableName, companyId));

            foreach (DBColumn column in activeColumns)
            {
                // MySQL column names are wrapped in backticks, so reserved words can be used as
                // names; other servers receive them bare.
                if (IDB.CurrentServer == ServerType.MySql)
                {
                    command.Append("`" + column.Name + "`");
                }
                else
                {
                    command.Append(column.Name);
                }

                command.Append(" ");
                command.Append(GetDataTypeDescription(column));
                command.Append(", ");

                // Primary key columns are gathered in their order of appearance and emitted as one
                // composite constraint after all the columns.
                if (column.IsPrimaryKey)
                {
                    primaryKey.Add(column.Name);
                }
            }

            // Without a key, the comma and space after the last column are removed; with a key,
            // the constraint follows that comma.
            if (primaryKey.Count == 0)
            {
                command.Remove(command.Length - 2, 2);
            }
            else
            {
                // PadLeft(24) followed by Substring(0, 24) keeps the first 24 characters, and Trim
                // removes the padding from short names. Example: "ORDERS" pads to 24, then trims
                // back to "ORDERS". A 30-character name loses its last 6 characters.
                command.Append("CONSTRAINT PK_" + m_tableName.PadLeft(24).Substring(0, 24).Trim() + companyId + " PRIMARY KEY (");
                command.Append(string.Join(", ", primaryKey.ToArray()));
                command.Append(")");
            }

            command.Append(")");

            // MySQL tables are created with the MyISAM engine and a UTF-8 character set and
            // collation.
            if (IDB.CurrentServer == ServerType.MySql)
            {
                command.Append(" ENGINE = MyISAM CHARACTER SET utf8 COLLATE utf8_unicode_ci");
            }

            return command.ToString();
        }

        /// <summary>
        /// Oracle only: creates a sequence starting at 1 and a before-insert trigger that copies
        /// the sequence's next value into the column on each new row. This takes the place of the
        /// auto-increment types used on the other servers.
        /// </summary>
        private bool CreateSequences(IDB transaction, string columnName, string companyId)
        {
            if (IDB.CurrentServer != ServerType.Oracle)
            {
                return true;
            }

            bool success;
            if (transaction == null)
            {
                success = IDB.NonQuery("CREATE SEQUENCE " + GetSequenceName(columnName, companyId) + " START WITH 1 INCREMENT BY 1 MINVALUE 1 NOCACHE NOCYCLE NOORDER");

                // The trigger is created only if the sequence was, because the trigger refers to
                // it.
                if (success)
                {
                    success = IDB.NonQuery(string.Format("create trigger {0}\nbefore insert on {1}{2}\nfor each row\nbegin\nselect {3}.nextval into:new.{4} from dual;\nend;",
                        GetTriggerName(columnName, companyId),
                        m_tableName,
                        companyId,
                        GetSequenceName(columnName, companyId),
                        columnName));
                }
            }
            else
            {
                // The same two statements, run inside the caller's transaction.
                success = transaction.TransactionalNonQuery("CREATE SEQUENCE " + GetSequenceName(columnName, companyId) + " START WITH 1 INCREMENT BY 1 MINVALUE 1 NOCACHE NOCYCLE NOORDER");

                if (success)
                {
                    success = transaction.TransactionalNonQuery(string.Format("create trigger {0}\nbefore insert on {1}{2}\nfor each row\nbegin\nselect {3}.nextval into:new.{4} from dual;\nend;",
                        GetTriggerName(columnName, companyId),
                        m_tableName,
                        companyId,
                        GetSequenceName(columnName, companyId),
                        columnName));
                }
            }

            return success;
        }

        private IEnumerable<DBColumn> GetNonAutonumericColumns()
        {
            return this.m_columns.Where(item => item.DataType != DbType.Autonumeric);
        }

        /// <summary>
        /// Añade a una tabla las columnas que teniendo una versión superior a la indicada no están en ella
        /// </summary>
        /// <param name="companyId">Identificador de la organización</param>
        /// <param name="transaction">IDB con la transacción activa</param>
        /// <param name="curVersion">Versión actualmente en vigor</param>
        public bool AddColumns(string companyId, IDB transaction, double curVersion)
        {
            // Requires a non-null transaction, because the existence checks call it directly. The
            // loop stops at the first failure and leaves later columns untouched.
            bool success = true;
            // Candidates are columns that are newer than curVersion by the VersionUpperThan check
            // and not obsolete; older columns are not considered.
            DBColumn[] columnstoAdd = this.m_columns
                                            .Where(column => column.VersionUpperThan(VersionableExtensions.CurrentVersionSelector, curVersion, false) && !column.IsObsolete)
                                            .ToArray();

            for (int i = 0; success && i < columnstoAdd.Length; ++i)
            {
                FieldExist fieldExist = transaction.TransactionFieldExist(m_tableName + companyId, columnstoAdd[i].Name);
                // An Error result from the existence check ends the whole loop with failure.
                success = (fieldExist != FieldExist.Error);

                if (success)
                {
                    // A column already in the table is skipped unless it takes part in a
                    // substitution, so a second run does not add it again. Examples: a new column
                    // absent from the table is created, and AMOUNT replacing AMT in this table,
                    // with AMT present, is renamed.
                    if (columnstoAdd[i].Name == columnstoAdd[i].SubtitutedField ||
                        m_tableName == columnstoAdd[i].SubtitutedTable ||
                        fieldExist != FieldExist.Exist)
                    {
                        // When the column names a field it replaces, and either the column or
                        // that field is in the table, it is renamed or moved, but only if that
                        // field still exists. A failed existence check, or a field that is gone,
                        // leaves it as it is.
                        if (!string.IsNullOrEmpty(columnstoAdd[i].SubtitutedField) &&
                             (fieldExist == FieldExist.Exist || transaction.TransactionFieldExist(m_tableName + companyId, columnstoAdd[i].SubtitutedField) == FieldExist.Exist))
                        {
                            if (transaction.TransactionFieldExist(m_tableName + companyId, columnstoAdd[i].SubtitutedField) != FieldExist.NotExist)
                            {
                                // A substitution within this table renames the old field in place;
                                // one that names another table adds the column here through
                                // MoveColumnToTable.
                                if (columnstoAdd[i].SubtitutedTable == m_tableName)
                                {
                                    success = RenameColumn(companyId, transaction, columnstoAdd[i]);
                                }
                                else
                                {
                                    success = MoveColumnToTable(companyId, transaction, columnstoAdd[i]);
                                }
                            }
                        }
                        else
                        {
                            // No substitution applies, or the replaced field is gone, so the
                            // column is added fresh, with its hooks.
                            success = CreateColumn(companyId, transaction, columnstoAdd[i]);
                        }
                    }
                }
            }

            return success;
        }

        /// <summary>
        /// Elimina de una tabla las columnas obsoletas para una determinada versión
        /// </summary>
        /// <param name="companyId">Identificador de la organización</param>
        /// <param name="transaction">IDB con la transacción activa</param>
        /// <param name="curVersion">versión actualmente en vigor</param>
        public bool DropColumns(string companyId, IDB transaction, double curVersion)
        {
            // Picks obsolete columns whose ObsoletedInVersion passes VersionUpperThan against
            // curVersion. Like AddColumns, it needs a non-null transaction and stops at the first
            // failure.
            DBColumn[] obsoletedColumns = this.m_columns
                                                .Where(column => column.IsObsolete && column.VersionUpperThan(VersionableExtensions.ObsoletedInVersionSelector, curVersion, false))
                                                .ToArray();

            bool success = true;
            for (int i = 0; success && i < obsoletedColumns.Length; ++i)
            {
                success = HandleObsoleteColumn(companyId, transaction, obsoletedColumns[i]);
            }
            
            return success;
        }

        /// <summary>
        /// Elimina la clave primaria completamente
        /// </summary>
        public bool DropPrimaryKey(string companyId, IDB transaction, double curVersion)
        {
            // When MustDropPrimaryKey says no, nothing runs and the result is true.
            if(!this.MustDropPrimaryKey(curVersion))
            {
                return true;
            }

            // Drops the key constraint and then, on SQL Server, the indexes tied to changing
            // columns.
            return this.DropConstraint(companyId, curVersion, transaction);
        }

        /// <summary>
        /// Reconstruye la clave primaria
        /// </summary>
        public bool RebuildPrimaryKey(string companyId, IDB transaction, double curVersion)
        {
            // The key is rebuilt only when a column newer than curVersion has AnyIndex set. The
            // rebuilt key covers every non-obsolete primary key column.
            if (!MustCreatePrimaryKey(curVersion))
            {
                return true;
            }

            return CreateConstraint(companyId, transaction);
        }

        private bool DropConstraintOnly(string companyId, IDB transaction)
        {
            // This truncated name matches the one built in BuildCreationQuery and
            // CreateConstraint, so the drop finds the key they created.
            string constraintName = "PK_" + m_tableName.PadLeft(24).Substring(0, 24).Trim() + companyId;
            string sql;
            bool success;

            // MySQL drops the key with DROP PRIMARY KEY instead of by constraint name.
            if (IDB.CurrentServer != ServerType.MySql)
            {
                sql = string.Format("ALTER TABLE {0}{1} DROP CONSTRAINT {2}", m_tableName, companyId, constraintName);
            }
            else
            {
                sql = string.Format("ALTER TABLE {0}{1} DROP PRIMARY KEY", m_tableName, companyId);
            }

            if (transaction == null)
            {
                success = IDB.NonQuery(sql);
            }
            else
            {
                success = transaction.TransactionalNonQuery(sql);
            }

            return success;
        }

        private bool DropConstraint(string companyId, double currentVersion, IDB transaction)
        {
            // Indexes are dropped only after the key constraint is gone; a failed constraint drop
            // leaves them in place.
            bool success = this.DropConstraintOnly(companyId, transaction);

            if (success)
            {
                success = this.DropIndexes(companyId, currentVersion, transaction);
            }

            return success;
        }

        private bool DropIndexes(string companyId, double curVersion, IDB transaction)
        {
            // Only SQL Server drops indexes here; DropIndex does nothing on other servers either.
            if (IDB.CurrentServer != ServerType.SqlServer)
            {
                return true;
            }

            bool success = true;
            // Collects the index lists of indexed columns that are either new after curVersion or
            // being obsoleted after it. Distinct compares the List objects by reference, so the
            // loop below removes duplicate names shared by different columns.
            List<string>[] activeIndexes = this.m_columns
                                                .Where(column => column.IsIndex && (column.VersionUpperThan(VersionableExtensions.CurrentVersionSelector, curVersion, false) && !column.IsObsolete || column.IsObsolete && column.VersionUpperThan(VersionableExtensions.ObsoletedInVersionSelector, curVersion, false)))
                                                .Select(column => column.Indexes)
                                                .Distinct()
                                                .ToArray();

            List<string> indices = new List<string>();
            // Example: column A in IX_1 and IX_2 plus column B in IX_2 give IX_1, then IX_2, each
            // dropped once.
            for (int i = 0; i < activeIndexes.Length; ++i)
            {
                for (int j = 0; j < activeIndexes[i].Count; ++j)
                {
                    if (!indices.Contains(activeIndexes[i][j]))
                    {
                        indices.Add(activeIndexes[i][j]);
                    }
                }
            }

            for (int i = 0; success && i < indices.Count; ++i)
            {
                success = this.DropIndex(companyId, indices[i], transaction);
            }

            return success;
        }

        private bool CreateConstraint(string companyId, IDB transaction)
        {
            bool success = true;
            string constraintName = "PK_" + m_tableName.PadLeft(24).Substring(0, 24).Trim() + companyId;

            // Every non-obsolete primary key column is included regardless of version, in the
            // order of m_columns.
            string[] primaryKeyCols = this.m_columns
                                            .Where(column => column.IsPrimaryKey && !column.IsObsolete)
                                            .Select(column => column.Name)
                                            .ToArray();


            // With no key columns no statement is sent, and success stays true.
            if (primaryKeyCols.Length != 0)
            {
                string sql = String.Format("ALTER TABLE {0}{1} ADD CONSTRAINT {2} PRIMARY KEY ({3})", m_tableName, companyId, constraintName, string.Join(", ", primaryKeyCols));
                success = ExecuteQuery(transaction, sql);
            }

            return success;
        }

        private bool CreateColumn(string companyId, IDB transaction, DBColumn column)
        {
            bool success = true;

            // The statement is built from the column definition as it stands before
            // BeforeUpdateMethod runs.
            string sql = String.Format("ALTER TABLE {0}{1} ADD {2} {3}", m_tableName, companyId, column.Name, GetDataTypeDescription(column));

            // A failure of BeforeUpdateMethod stops the column from being added.
            if (column.BeforeUpdateMethod != null)
            {
                success = column.BeforeUpdateMethod(companyId, transaction);
            }

            if (success)
            {
                success = ExecuteQuery(transaction, sql);
            }

            // AfterUpdateMethod runs only once the column has been added successfully.
            if (column.AfterUpdateMethod != null && success)
            {
                success = column.AfterUpdateMethod(companyId, transaction);
            }

            return success;
        }

        private bool HandleObsoleteColumn(string companyId, IDB transaction, DBColumn column)
        {
            bool success = true;
            // The column is dropped only when no other column of this table names it as its
            // substituted field and it does not replace a field itself. Otherwise it is left
            // alone, which counts as success.
            if (m_columns.Count(x => x.SubtitutedField == column.Name && x.SubtitutedTable == m_tableName) == 0 && string.IsNullOrEmpty(column.SubtitutedField))
            {
                FieldExist fieldExist = transaction.TransactionFieldExist(m_tableName + companyId, column.Name);

                // A field that is already gone counts as success; only an Error result fails.
                success = (fieldExist != FieldExist.Error);

                if (fieldExist == FieldExist.Exist)
                {
                    success = DropColumn(companyId, transaction, column);
                }
            }

            return success;
        }

        private bool MoveColumnToTable(string companyId, IDB transaction, DBColumn column)
        {
            // Moving is done by adding the column to this table, with its hooks; nothing here
            // touches the other table.
            return CreateColumn(companyId, transaction, column);
        }

        private bool RenameColumn(string companyId, IDB transaction, DBColumn column)
        {
            // The name change comes first so that ChangeColumn can address the column by its new
            // name.
            bool success = ChangeColumnName(companyId, transaction, column);

            if (success)
            {
                // Requiere cambio de tipo o reordenación
                success = ChangeColumn(companyId, transaction, column);
            }

            return success;
        }

        private bool ChangeColumnName(string companyId, IDB transaction, DBColumn column)
        {
            // When the name is unchanged nothing is renamed, except on MySQL, where CHANGE also
            // restates the type and so always runs.
            if (column.SubtitutedField == column.Name &&
                IDB.CurrentServer != ServerType.MySql)
            {
                return true;
            }

            string sql;
            switch (IDB.CurrentServer)
            {
                case ServerType.SqlServer:
                    // Example for ORDERS, company 01, with AMT becoming AMOUNT: sp_rename
                    // 'ORDERS01.AMT', 'AMOUNT', 'COLUMN'.
                    sql = String.Format("sp_rename '{0}{1}.{2}', '{3}', 'COLUMN'", m_tableName, companyId, column.SubtitutedField, column.Name);
                    break;
                case ServerType.Oracle:
                case ServerType.Access:
                case ServerType.PostgreSQL:
                    sql = String.Format("ALTER TABLE {0}{1} RENAME COLUMN {2} TO {3}", m_tableName, companyId, column.SubtitutedField, column.Name);
                    break;
                case ServerType.MySql:
                    // MySQL's CHANGE needs the full column definition, so the type, nullability
                    // and default are written along with the new name.
                    sql = String.Format("ALTER TABLE {0}{1} CHANGE {2} {3} {4}", m_tableName, companyId, column.SubtitutedField, column.Name, GetDataTypeDescription(column));
                    break;
                default:
                    throw new System.NotSupportedException("Database engine not supported");
            }

            bool success;
            if (transaction == null)
            {
                success = IDB.NonQuery(sql);
            }
            else
            {
                success = transaction.TransactionalNonQuery(sql);
            }

            return success;
        }

        private string GetOracleColumnFromDatabase(string tablename, string companyId, string column)
        {
            string sql;
            string description = string.Empty;

            // Reads the column's current type on a new connection of its own, outside the caller's
            // transaction.
            IDB db = IDB.Create();
            // Oracle's dictionary stores unquoted names in upper case, so the table and column
            // names are upper-cased; the company suffix is appended as given.
            sql = string.Format("SELECT data_type, data_length FROM user_tab_columns WHERE table_name = '{0}' AND column_name = '{1}'", string.Format("{0}{1}", tablename.ToUpper(), companyId), column.ToUpper());

            db.Query(sql);
            if (db.Read())
            {
                // Example: a VARCHAR2 column of length 40 yields VARCHAR2(40). No matching row
                // leaves the result empty.
                description = string.Format("{0}({1})", db.GetString("data_type"), db.GetDecimal("data_length").ToString());
            }
            db.CloseReader();

            return description;
        }

        private string GetOracleColumnChangeFunction(string tableName, string companyId, string column, string newColumnType)
        {
            string function;
            // Chooses the conversion used to copy the saved values back: a target type containing
            // NUMBER gets TO_NUMBER, and anything else, FLOAT included, gets TO_CHAR.
            if (newColumnType.Contains("NUMBER"))
            {
                function = "TO_NUMBER";
            }
            else
            {
                function = "TO_CHAR";
            }

            return function;
        }

        private bool ChangeColumn(string companyId, IDB transaction, DBColumn column)
        {
            bool success = true;

            // BeforeUpdateMethod failing skips the type change; AfterUpdateMethod runs only after
            // the change succeeds.
            if (column.BeforeUpdateMethod != null)
            {
                success = column.BeforeUpdateMethod(companyId, transaction);
            }

            if(success)
            {
                success = PerformColumnTransformation(companyId, transaction, column);
            }

            if (column.AfterUpdateMethod != null && success)
            {
                success = column.AfterUpdateMethod(companyId, transaction);
            }

            return success;
        }
        
        private bool PerformColumnTransformation(string companyId, IDB transaction, DBColumn column)
        {
            bool success;

            switch (IDB.CurrentServer)
            {
                case ServerType.SqlServer:
                case ServerType.Access:
                    success = ChangeMicrosoftColumn(companyId, transaction, column);
                    break;
                case ServerType.Oracle:
                    success = ChangeOracleColumn(companyId, transaction, column);
                    break;
                case ServerType.MySql:
                    // MySQL already set the type in the CHANGE issued by ChangeColumnName, so
                    // nothing more is needed.
                    return true;
                case ServerType.PostgreSQL:
                    // Uses the bare type, without nullability or default. Example for QTY as Int
                    // on ORDERS01: ALTER TABLE ORDERS01 ALTER COLUMN QTY TYPE INT USING QTY::INT,
                    // where the USING cast converts the existing values.
                    string type = GetPostgreSQLDataTypeDescription(column.DataType, column.Length);
                    success = ExecuteQuery(transaction, string.Format("ALTER TABLE {0}{1} ALTER COLUMN {2} TYPE {3} USING {2}::{3}", m_tableName, companyId, column.Name, type));
                    break;
                default:
                    throw new System.NotSupportedException("Database engine not supported");
            }

            return success;
        }

        /// <summary>
        /// Changes a column's type by passing its data through a temporary column named Aux. The
        /// steps are: add Aux with the column's current type read from the dictionary, copy the
        /// data into it, drop the column, re-add it with the new definition, convert the data back
        /// with TO_NUMBER or TO_CHAR, then drop Aux. Each step runs only if the previous one
        /// succeeded.
        /// </summary>
        private bool ChangeOracleColumn(string companyId, IDB transaction, DBColumn column)
        {
            string tableName;
            // The new definition includes any DEFAULT and NOT NULL clauses, which the re-added
            // column receives.
            string colType = GetDataTypeDescription(column);

            tableName = string.Format("{0}{1}", m_tableName, companyId);

            string query = string.Format("ALTER TABLE {0} ADD Aux {1}", tableName, GetOracleColumnFromDatabase(m_tableName, companyId, column.Name));
            bool success = ExecuteQuery(transaction, query);

            if (success)
            {
                query = string.Format("UPDATE {0} SET Aux = {1}", tableName, column.Name);
                success = ExecuteQuery(transaction, query);
            }

            if (success)
            {
                query = string.Format("ALTER TABLE {0} DROP COLUMN {1}", tableName, column.Name);
                success = ExecuteQuery(transaction, query);
            }
             
            if (success)
            {
                query = string.Format("ALTER TABLE {0} ADD {1} {2}", tableName, column.Name, colType);
                success = ExecuteQuery(transaction, query);
            }

            if (success)
            {
                // Example: a colType of NUMBER(5) NOT NULL gives UPDATE ORDERS01 SET QTY =
                // TO_NUMBER(Aux).
                query = string.Format("UPDATE {0} SET {1} = {2}(Aux)", tableName, column.Name, GetOracleColumnChangeFunction(m_tableName, companyId, column.Name, colType));
                success = ExecuteQuery(transaction, query);
            }

            if (success)
            {
                query = string.Format("ALTER TABLE {0} DROP (Aux)", tableName);
                success = ExecuteQuery(transaction, query);
            }

            return success;
        }

        /// <summary>
        /// Shared runner: a null transaction sends the statement through the static IDB.NonQuery;
        /// otherwise it joins the caller's transaction.
        /// </summary>
        private static bool ExecuteQuery(IDB transaction, string query)
        {
            bool success;
            if (transaction == null)
            {
                success = IDB.NonQuery(query);
            }
            else
            {
                success = transaction.TransactionalNonQuery(query);
            }
            return success;
        }

        private bool ChangeMicrosoftColumn(string companyId, IDB transaction, DBColumn column)
        {
            // update is false, so no DEFAULT is written, because SQL Server's ALTER COLUMN cannot
            // set one. The default is added below as a separate constraint.
            string sql = string.Format("ALTER TABLE {0}{1} ALTER COLUMN {2} {3}", m_tableName, companyId, column.Name, GetDataTypeDescription(column, false));
            bool success = ExecuteQuery(transaction, sql);

            if (success && column.DefaultValue != null)
            {
                string defaultValue = column.DefaultValue.ToString();

                // Only Text defaults are quoted on this path.
                if (column.DataType == DbType.Text && column.DataType != DbType.LongText)
                {
                    defaultValue = "'" + defaultValue + "'";
                }

                // The default is added only when information_schema shows the column has none in
                // the current schema, so an existing default is kept and no second one is
                // attempted.
                sql = string.Format("IF EXISTS(SELECT * FROM information_schema.columns WHERE table_name='{0}{1}' AND column_name='{2}' AND Table_schema=SCHEMA_NAME() AND column_default IS NULL) BEGIN ALTER TABLE {0}{1} ADD DEFAULT {3} FOR {2} END", m_tableName, companyId, column.Name, defaultValue);
                success = ExecuteQuery(transaction, sql);
            }

            return success;
        }

        private bool DeleteConstraints(string companyId, IDB transaction, DBColumn column)
        {
            // SQL Server only. It finds the default constraints bound to the column through
            // sysobjects and syscolumns and drops them, because SQL Server refuses to drop a
            // column that still has a default bound to it. transaction must not be null.
            if (IDB.CurrentServer != ServerType.SqlServer)
            {
                return true;
            }

            bool success;
            List<string> queries = new List<string>();

            string sql = string.Format("select o.name " +
                                       "from sysobjects o " +
										"inner join syscolumns c on o.id = c.cdefault " +
										"inner join sysobjects t on c.id = t.id " +
									   "where o.xtype = 'd' " +
										 "and c.name = '{0}' " +
										 "and t.name = '{1}{2}'", column.Name, m_tableName, companyId);

            // All names are read first, and the drops run only after CloseReader, so no statement
            // is sent while the reader is open.
            transaction.Query(sql, true);
            while (transaction.Read())
            {
                queries.Add(string.Format("ALTER TABLE {0}{1} DROP CONSTRAINT {2}", m_tableName, companyId, transaction.GetString("name")));
            }
            transaction.CloseReader();

            // A failed lookup, reported through HasErrors, stops before any drop.
            success = !transaction.HasErrors;
            for (int i = 0; success && i < queries.Count; ++i)
            {
                sql = queries[i];
                success = transaction.TransactionalNonQuery(sql);
            }

            return success;
        }

        private bool DropColumn(string companyId, IDB transaction, DBColumn column)
        {
            // Default constraints are removed first; the column drop runs only if that succeeded.
            bool success = DeleteConstraints(companyId, transaction, column);

            if(success)
            {
                string sql = string.Format("ALTER TABLE {0}{1} DROP COLUMN {2}", m_tableName, companyId, column.Name);
                success = ExecuteQuery(transaction, sql);
            }

            return success;
        }

        /// <summary>
        /// A drop is needed when an indexed column (AnyIndex) is being obsoleted after curVersion.
        /// It is also needed when indexed columns already in place at curVersion coexist with newly
        /// added indexed columns, which MustCreatePrimaryKey reports.
        /// </summary>
        private bool MustDropPrimaryKey(double curVersion)
        {
            DBColumn[] obsoletedColumns = m_columns
                                                .Where(column => column.IsObsolete && column.VersionUpperThan(VersionableExtensions.ObsoletedInVersionSelector, curVersion, false))
                                                .ToArray();

            DBColumn[] columns = this.m_columns
                                        .Where(column => !column.IsObsolete && column.VersionLowerThan(VersionableExtensions.CurrentVersionSelector, curVersion, true))
                                        .ToArray();

            bool anyPrimaryKeyObsolete = obsoletedColumns.Count(x => x.AnyIndex) > 0;
            bool anyPrimaryKeyNonObsolete = columns.Count(x => x.AnyIndex) > 0;

            return anyPrimaryKeyObsolete || (anyPrimaryKeyNonObsolete && MustCreatePrimaryKey(curVersion));
        }

        private bool MustCreatePrimaryKey(double curVersion)
        {
            // True when any non-obsolete column newer than curVersion by VersionUpperThan has
            // AnyIndex set.
            bool anyPrimaryKeyNonObsoleted = this.m_columns
                                                    .Where(column => column.VersionUpperThan(VersionableExtensions.CurrentVersionSelector, curVersion, false) && !column.IsObsolete)
                                                    .Count(x => x.AnyIndex) > 0;

            return anyPrimaryKeyNonObsoleted;
        }

        private bool MustRebuildPrimaryKey(double curVersion)
        {
            IEnumerable<DBColumn> nonObsoleteColumns = this.m_columns.Where(column => column.VersionUpperThan(VersionableExtensions.CurrentVersionSelector, curVersion, false) && !column.IsObsolete);
            DBColumn[] obsoleteColumns = this.m_columns
                                                .Where(column => column.IsObsolete && column.VersionUpperThan(VersionableExtensions.ObsoletedInVersionSelector, curVersion,false))
                                                .ToArray();

            if (nonObsoleteColumns.Count(x => x.AnyIndex) > 0)
            {
                return true;
            }

            return obsoleteColumns.Count(x => x.AnyIndex) > 0;
        }

        /// <summary>
        /// Rellena un campo con ceros por la izquierda
        /// </summary>
        /// <param name="field">Campo a tratar</param>
        /// <param name="length">Numero de caracteres que tiene que tener la cadena</param>
        /// <param name="companyId">Identificador de la organización</param>
        /// <param name="transaction">IDB de la transacción</param>
        protected bool LPADColumn(string field, int length, string companyId, IDB transaction)
        {
            // Requires a non-null transaction. Servers other than SQL Server, Oracle and MySQL are
            // left untouched and report success.
            bool success;
            switch (IDB.CurrentServer)
            {
                case ServerType.SqlServer:
                    // STR right-justifies the number in a field of length characters padded with
                    // spaces, and REPLACE turns those spaces into zeros: 42 with length 5 becomes
                    // 00042.
                    success = transaction.TransactionalNonQuery(string.Format("UPDATE {0}{1} SET {2} = REPLACE(STR({2}, {3}), SPACE(1), '0')", TableName, companyId, field, length));
                    break;
                case ServerType.Oracle:
                    // TRIM removes surrounding spaces before padding, so '42   ' with length 5
                    // becomes 00042.
                    success = transaction.TransactionalNonQuery(string.Format("UPDATE {0}{1} SET {2} = LPAD(TRIM({2}), {3}, '0')", TableName, companyId, field, length));
                    break;
                case ServerType.MySql:
                    // LPAD also shortens values longer than length to length characters.
                    success = transaction.TransactionalNonQuery(string.Format("UPDATE {0}{1} SET {2} = LPAD({2}, {3}, '0')", TableName, companyId, field, length));
                    break;
                default:
                    success = true;
                    break;
            }
            return success;
        }

        /// <summary>
        /// Crea todos los indices de un listado de columnas
        /// </summary>
        /// <param name="companyId">Identificador de la organización</param>
        /// <param name="activeColumns">Listado de columnas activas</param>
        /// <param name="transaction">IDB con la transacción activa</param>
        private bool CreateIndexes(string companyId, IEnumerable<DBColumn> activeColumns, IDB transaction)
        {
            bool success = true;

            // Obtenemos los nombres de los indices en una matriz
            List<string>[] activeIndexes = activeColumns
                                                .Where(column => column.IsIndex)
                                                .Select(column => column.Indexes)
                                                .Distinct()
                                                .ToArray();

            // Los añadimos a una lista para manejarlos mas cómodamente
            List<string> indices = new List<string>();
            // Distinct above only merges the same List instance, so duplicate names are removed
            // here with Contains.
            for (int i = 0; i < activeIndexes.Length; ++i)
            {
                for (int j = 0; j < activeIndexes[i].Count; ++j)
                {
                    if (!indices.Contains(activeIndexes[i][j]))
                    {
                        indices.Add(activeIndexes[i][j]);
                    }
                }
            }

            // Para cada indice obtenemos el nombre de las columnas lo los creamos
            for (int i = 0; success && i < indices.Count; ++i)
            {
                // Each index covers every active indexed column that lists it, in the order of
                // activeColumns. Example: NAME and CITY both in IX_LOC give CREATE INDEX IX_LOC01
                // ON ORDERS01(NAME,CITY).
                string[] indexColumns = activeColumns.Where(column => column.IsIndex && column.Indexes.Contains(indices[i])).Select(column => column.Name).ToArray();
                success = this.CreateIndex(companyId, indices[i], indexColumns, transaction);
            }

            return success;
        }

        /// <summary>
        /// Crea un indice nuevo en la tabla
        /// </summary>
        /// <param name="companyId">Identificador de la organización</param>
        /// <param name="indexName">Nombre del indice</param>
        /// <param name="columName">Columnas a añadir al indice</param>
        /// <param name="transaction">IDB con la transacción activa</param>
        public bool CreateIndex(string companyId, string indexName, string[] columName, IDB transaction)
        {
            bool success;

            // The index name gets the same company suffix as the table, which keeps names distinct
            // across company copies.
            string sql = this.GetQuery(companyId, indexName, columName);

            if (transaction == null)
            {
                success = IDB.NonQuery(sql);
            }
            else
            {
                success = transaction.TransactionalNonQuery(sql);
            }

            return success;
        }

        private string GetQuery(string companyId, string indexName, string[] columName)
        {
            return "CREATE INDEX " + indexName + companyId + " ON " + this.m_tableName + companyId + "(" + string.Join(",", columName) + ")";
        }

        /// <summary>
        /// Elimina una índice de una tabla 
        /// </summary>
        /// <param name="companyId">Identificador de la organización</param>
        /// <param name="indexName">Nombre del indice</param>
        /// <param name="transaction">IDB con la transacción activa</param>
        public bool DropIndex(string companyId, string indexName, IDB transaction)
        {
            // Only SQL Server drops indexes; every other server returns true without SQL. The
            // statement uses SQL Server's DROP INDEX name ON table form.
            if (IDB.CurrentServer != ServerType.SqlServer)
            {
                return true;
            }
                        
            bool success;
            string sql = "DROP INDEX " + indexName + companyId + " ON " + this.m_tableName + companyId;

            if (transaction == null)
            {
                success = IDB.NonQuery(sql);
            }
            else
            {
                success = transaction.TransactionalNonQuery(sql);
            }

            return success;
        }

        #region Drop tables
        /// <summary>
        /// Elimina una tabla
        /// </summary>
        /// <param name="companyId">Identificador de la organización</param>
        /// <param name="transaction">IDB con la transacción activa</param>
        public bool DropTable(string companyId, IDB transaction)
        {
            bool success = true;
            bool exists;
            // Without a transaction, the existence check runs on a connection of its own.
            using (IDB check = IDB.Create())
            {
                exists = (transaction ?? check).TransactionTableExists(m_tableName + companyId);
            }

            // A missing table counts as success, with nothing dropped, sequences included.
            if (exists)
            {
                if (transaction == null)
                {
                    success = IDB.NonQuery("DROP TABLE " + m_tableName + companyId);
                }
                else
                {
                    success = transaction.TransactionalNonQuery("DROP TABLE " + m_tableName + companyId);
                }

                // Sequences are dropped for every Autonumeric column in the definition, obsolete
                // or not, because dropping an Oracle table does not remove the sequences its
                // triggers used.
                string[] autonumericColumns = this.m_columns.Where(column => column.DataType == DbType.Autonumeric).Select(column => column.Name).ToArray();
                for (int i = 0; success && i < autonumericColumns.Length; ++i)
                {
                    success = DropSequences(transaction, autonumericColumns[i], companyId);
                }
            }
            return success;
        }

        private bool DropSequences(IDB transaction, string columnName, string companyId)
        {
            if (IDB.CurrentServer != ServerType.Oracle)
            {
                return true;
            }

            bool success;
            if (transaction == null)
            {
                success = IDB.NonQuery("DROP SEQUENCE " + GetSequenceName(columnName, companyId));
            }
            else
            {
                success = transaction.TransactionalNonQuery("DROP SEQUENCE " + GetSequenceName(columnName, companyId));
            }

            return success;
        }

        private string GetSequenceName(string columnName, string companyId)
        {
            // Names are the short table name, the column name with s for a sequence or t for a
            // trigger, and the company: ORD, ID and 01 give ORD_IDs_01 and ORD_IDt_01.
            return string.Format(sequenceNameTemplate, m_ShortTableName, columnName, companyId);
        }

        private const string triggerNameTemplate = "{0}_{1}t_{2}";
        private string GetTriggerName(string columnName, string companyId)
        {
            return string.Format(triggerNameTemplate, m_ShortTableName, columnName, companyId);
        }

        private const string sequenceNameTemplate = "{0}_{1}s_{2}";
        #endregion
        /// <summary>
        /// Nombre de tabla
        /// </summary>
        public string TableName
        {
            get
            {
                return m_tableName;
            }
            set
            {
                m_tableName = value;
            }
        }

        public bool IsObsolete
        {
            get
            {
                return m_IsObsolete;
            }
            // Assignments are discarded; the value changes only through the protected field.
            set
            {
                // no implementado
            }
        }

        public double ObsoletedInVersion
        {
            get
            {
                return m_ObsoletedInVersion;
            }
            // Assignments are discarded; the value changes only through the protected field.
            set
            {
                // no implementado
            }
        }
    }
}
