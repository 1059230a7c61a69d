using CommonData.ErrorCodes;
using System.Data;
using System.Data.SQLite;
using System.Drawing;

namespace BD
{
    /// <summary>
    /// Class that implements a SQLite parser by intercepting calls to the NSIDB class.
    /// </summary>
    internal class NSSQLite : NSIDB
    {
        /// <summary>
        /// Creates a new NSSQLite
        /// </summary>
        public NSSQLite(DbSettings databaseSettings)
        {
            // The settings are kept so that Previous and Next can create sibling instances that
            // reach the same file.
            m_dbSettings = databaseSettings;
            m_companyId = databaseSettings.CompanyId;
            // Only the Database value, used as the file path, goes into the connection string.
            // Other settings are not used by this driver.
            ObtainConnectionString(databaseSettings.Database);
            CurrentServer = ServerType.SQLite;
        }

        /// <summary>
        /// Creates the SQLite database file with the given name.
        /// </summary>
        /// <param name="databaseName"></param>
        /// <returns></returns>
        public override bool CreateDatabase(string databaseName)
        {
            // The name passes through string.Format with no arguments, so a path containing "{" or
            // "}" throws FormatException. Other failures propagate rather than returning false.
            SQLiteConnection.CreateFile(string.Format(databaseName));
            return true;
        }

        /// <summary>
        /// Builds the connection string for the given SQLite file, failing if the file is missing
        /// </summary>
        /// <param name="database"></param>
        private void ObtainConnectionString(string database)
        {
            // FailIfMissing=True makes Open throw on a wrong path instead of silently creating an
            // empty database. A new file therefore has to come from CreateDatabase first.
            connectionString = $"data source={database};FailIfMissing=True";
        }

        /// <summary>
        /// Builds a connection string for SQLite
        /// </summary>
        /// <param name="user">Intentionally unused</param>
        /// <param name="password">Intentionally unused</param>
        /// <param name="database">The database (SQLite file)</param>
        /// <param name="authentificationType">Intentionally unused</param>
        /// <param name="serverAddress">Intentionally unused</param>
        /// <returns>The constructed connection string</returns>
        public string ReturnConnectionString(string user, string password, string database, int authentificationType, string serverAddress)
        {
            // Builds the same string as ObtainConnectionString. Only the database argument is
            // used.
            return $"data source={database};FailIfMissing=True";
        }

        /// <summary>
        /// Same as NonQuery, but only SQLite
        /// </summary>
        /// <param name="query">The SQL instruction to execute</param>
        /// <returns>True if successful, false if not</returns>
        public override bool NonQuery(string query)
        {
            bool noErrors = false;

            // A fresh connection per call. The finally block closes and disposes it whether or not
            // the command succeeded.
            m_cnn = new SQLiteConnection(connectionString);

            try
            {
                m_cnn.Open();

                using (SQLiteCommand dbcmd = new SQLiteCommand(query, (SQLiteConnection)m_cnn))
                {
                    dbcmd.ExecuteNonQuery();
                    dbcmd.Dispose();
                }

                noErrors = true;

            }
            catch (SQLiteException sqle)
            {
                // Exception types other than these two propagate to the caller, although the
                // finally block still releases the connection.
                Err.Code = sqle.ErrorCode.ToString();
                // Argument {2} is a carriage return. Each part therefore starts on a new line:
                // "Query: \r<sql>\r\nSQLite error: \r<message>".
                Err.Description = string.Format("Query: {2}{0}\r\nSQLite error: {2}{1}", query, sqle.Message, '\r');
            }
            catch (System.InvalidOperationException ioe)
            {
                Err.Code = "-1";
                Err.Description = string.Format("Query: {2}{0}\r\nSQLite error: {2}{1}", query, ioe.Message, '\r');
            }
            finally
            {
                m_cnn.Close();
                m_cnn.Dispose();
            }

            return noErrors;
        }

        /// <summary>
        /// Tries to connect to the SQLite database with the configured parameters.
        /// </summary>
        /// <returns>True if successful, false if not</returns>
        public override bool TestConnection()
        {
            try
            {
                // m_cnn is assigned and disposed within this block, so no open connection remains
                // afterwards.
                using (m_cnn = new SQLiteConnection(connectionString))
                {
                    m_cnn.Open();
                    m_cnn.Close();
                    m_cnn.Dispose();
                    return true;
                }
            }
            catch (SQLiteException sqle)
            {
                Err.Code = sqle.ErrorCode.ToString();
                // Error code 1 is kept as "1", and 4060 is reported as "6". Every other code is
                // reported as returned.
                if (sqle.ErrorCode == 1)
                {
                    Err.Code = "1";
                }
                else if (sqle.ErrorCode == 4060)
                {
                    Err.Code = "6";
                }

                Err.Description = sqle.Message;
            }
            catch (System.Exception e)
            {
                Err.Code = "-1";
                // The message includes the full connection string, which here is the database file
                // path.
                Err.Description = string.Format("ConnectionString = {0} {2} {1}", connectionString, e.Message, '\r');
            }
            return false;
        }

        /// <summary>
        /// Same as Scalar(), but only for SQLite (starts a connection, runs a SELECT query, gives back the first row's contents and closes the connection).
        /// </summary>
        /// <param name="query">The SQL instruction to execute</param>
        /// <returns>The contents of the first cell or null</returns>
        public override long Scalar(string query)
        {
            // -1 is the failure value. A successful query never returns it unless the query itself
            // yields -1.
            long scalarValue = -1;

            m_cnn = new SQLiteConnection(connectionString);

            try
            {
                m_cnn.Open();

                using (SQLiteCommand dbcmd = new SQLiteCommand(query, (SQLiteConnection)m_cnn))
                {
                    object value = dbcmd.ExecuteScalar();
                    // A NULL result gives 0, as with SUM over no rows. A query returning no rows
                    // gives null, which Convert.ToInt64 also turns into 0.
                    if (value == System.DBNull.Value)
                        scalarValue = 0;
                    else
                        scalarValue = System.Convert.ToInt64(value);

                    dbcmd.Dispose();
                }

            }
            catch (SQLiteException sqle)
            {
                Err.Code = sqle.ErrorCode.ToString();
                Err.Description = string.Format("Query: {2}{0}\r\nSQLite error: {2}{1}", query, sqle.Message, '\r');
            }
            catch (System.InvalidOperationException ioe)
            {
                Err.Code = "-1";
                Err.Description = string.Format("Query: {2}{0}\r\nSQLite error: {2}{1}", query, ioe.Message, '\r');
            }
            finally
            {
                m_cnn.Close();
                m_cnn.Dispose();
            }

            return scalarValue;
        }

        public override bool Save(string table, string[] columns, string[] values)
        {
            // The caller's array is escaped in place. Saving the same array twice turns "O'Brien"
            // into "O''Brien" and then "O''''Brien". A null element throws NullReferenceException.
            for (int i = 0; i < values.Length; i++)
                values[i] = values[i].Replace("'", "''");

            // Columns {"A","B"} with values {"x","y"} give INSERT INTO t ([A],[B]) VALUES ('x',
            // 'y'). No "[c]" replacement happens on this path.
            var query = string.Format("INSERT INTO {0} ([{1}]) VALUES ('{2}')", table, string.Join("],[", columns), string.Join("', '", values));
            return NonQuery(query);
        }

        public override bool Save(string table, string[] columns, string[] values, string key)
        {
            string query;
            // Unlike the insert overload, escaped copies go into setValues, so the caller's values
            // are not changed. values needs at least as many elements as columns.
            string[] setValues = new string[columns.Length];
            for (int i = 0; i < columns.Length; i++)
            {
                setValues[i] = string.Format("[{0}] = '{1}'", columns[i], values[i].Replace("'", "''"));
            }

            // An empty key produces no WHERE, so every row of the table is updated. A null key is
            // not equal to string.Empty and leaves "WHERE" with nothing after it.
            if (key == string.Empty)
            {
                query = string.Format("UPDATE {0} SET {1}", table, string.Join(", ", setValues));
            }
            else
            {
                query = string.Format("UPDATE {0} SET {1} WHERE {2}", table, string.Join(", ", setValues), key);
            }

            return NonQuery(query);
        }

        public override bool Delete(string table)
        {
            string query = "DELETE FROM " + table;
            return NonQuery(query);
        }

        public override bool Delete(string table, string condition)
        {
            string query = "DELETE FROM " + table + " WHERE " + condition;
            return NonQuery(query);
        }

        public override NSIDB Previous(string table, string id)
        {
            // DefaultKey is "Codigo" unless the caller changed the public field.
            return Previous(table, DefaultKey, id);
        }

        public override NSIDB Previous(string table, string idField, string idValue)
        {
            // A null idValue becomes an empty literal, "< ''". The returned instance owns the open
            // reader, and the caller has to close or dispose it.
            string query = string.Format("SELECT * FROM {0} WHERE {1} < '{2}' ORDER BY {1} DESC LIMIT 1", table, idField, idValue?.Replace("'", "''"));
            NSSQLite nsdb = new NSSQLite(m_dbSettings);

            nsdb.Query(query);
            // The list wraps around: with C100 to C106, asking for the previous of C100 returns
            // C106. A failed first query is returned as is, without retrying.
            if ((nsdb.HasRows == false) && (nsdb.HasErrors == false))
            {
                //Case: There was no previous, so it picks the last.
                nsdb.CloseReader();
                query = string.Format("SELECT * FROM {0} ORDER BY {1} DESC LIMIT 1", table, idField);
                nsdb.Query(query);
            }

            return nsdb;
        }

        public override NSIDB Previous(string table, string idField, string idValue, string constantKey, string constantValue)
        {
            string query = string.Format("SELECT * FROM {0} WHERE {1} < '{2}' AND {3} = '{4}' ORDER BY {1} DESC LIMIT 1", table, idField, idValue?.Replace("'", "''"), constantKey, constantValue?.Replace("'", "''"));
            NSSQLite nsdb = new NSSQLite(m_dbSettings);

            nsdb.Query(query);
            if ((nsdb.HasRows == false) && (nsdb.HasErrors == false))
            {
                //Case: There was no previous, so it picks the last.
                nsdb.CloseReader();
                // The fallback wraps only within rows whose constantKey equals constantValue.
                query = string.Format("SELECT * FROM {0} WHERE {1} = '{2}' ORDER BY {3} DESC LIMIT 1", table, constantKey, constantValue?.Replace("'", "''"), idField);
                nsdb.Query(query);
            }

            return nsdb;
        }

        public override NSIDB PreviousReport(string table, string idField, string idValue, string idType)
        {
            // The filter on the Tipo column is fixed and applies in both the main query and the
            // fallback.
            string query = string.Format("SELECT * FROM {0} WHERE {1} < '{2}' AND Tipo = '{3}' ORDER BY {1} DESC LIMIT 1", table, idField, idValue?.Replace("'", "''"), idType?.Replace("'", "''"));
            NSSQLite nsdb = new NSSQLite(m_dbSettings);

            nsdb.Query(query);
            if ((nsdb.HasRows == false) && (nsdb.HasErrors == false))
            {
                //Case: There was no previous, so it picks the last.
                nsdb.CloseReader();
                query = string.Format("SELECT * FROM {0} WHERE Tipo = '{1}' ORDER BY {2} DESC LIMIT 1", table, idType?.Replace("'", "''"), idField);
                nsdb.Query(query);
            }

            return nsdb;
        }

        public override NSIDB Next(string table, string id)
        {
            return Next(table, DefaultKey, id);
        }

        public override NSIDB Next(string table, string idField, string idValue)
        {
            // The list wraps around: with C100 to C106, asking for the next of C106 returns C100.
            string query = string.Format("SELECT * FROM {0} WHERE {1} >'{2}' ORDER BY {1} ASC LIMIT 1", table, idField, idValue?.Replace("'", "''"));
            NSSQLite nsdb = new NSSQLite(m_dbSettings);

            nsdb.Query(query);
            if ((nsdb.HasRows == false) && (nsdb.HasErrors == false))
            {
                //Case: There was no next, so it picks the first.
                nsdb.CloseReader();
                query = string.Format("SELECT * FROM {0} ORDER BY {1} ASC LIMIT 1", table, idField);
                nsdb.Query(query);
            }

            return nsdb;
        }

        public override NSIDB Next(string table, string idField, string idValue, string constantKey, string constantValue)
        {
            string query = string.Format("SELECT * FROM {0} WHERE {1} > '{2}' AND {3} = '{4}' ORDER BY {1} ASC LIMIT 1", table, idField, idValue?.Replace("'", "''"), constantKey, constantValue?.Replace("'", "''"));
            NSSQLite nsdb = new NSSQLite(m_dbSettings);

            nsdb.Query(query);
            if ((nsdb.HasRows == false) && (nsdb.HasErrors == false))
            {
                //Case: There was no next, so it picks the first.
                nsdb.CloseReader();
                // The fallback wraps to the first row within the constantKey group only.
                query = string.Format("SELECT * FROM {0} WHERE {1} = '{2}' ORDER BY {3} ASC LIMIT 1", table, constantKey, constantValue?.Replace("'", "''"), idField);
                nsdb.Query(query);
            }

            return nsdb;
        }

        public override NSIDB NextReport(string table, string idField, string idValue, string idType)
        {
            string query = string.Format("SELECT * FROM {0} WHERE {1} > '{2}' AND Tipo = '{3}' ORDER BY {1} ASC LIMIT 1", table, idField, idValue?.Replace("'", "''"), idType?.Replace("'", "''"));
            NSSQLite nsdb = new NSSQLite(m_dbSettings);

            nsdb.Query(query);
            if ((nsdb.HasRows == false) && (nsdb.HasErrors == false))
            {
                //Case: There was no next, so it picks the first.
                nsdb.CloseReader();
                query = string.Format("SELECT * FROM {0} WHERE Tipo = '{1}' ORDER BY {2} ASC LIMIT 1", table, idType?.Replace("'", "''"), idField);
                nsdb.Query(query);
            }

            return nsdb;
        }

        /// <summary>
        /// Not implemented
        /// </summary>
        /// <param name="table"> Has to be Empty</param>
        /// <param name="fields"> Has to be Empty</param>
        /// <param name="data">Has to be Empty</param>
        /// <param name="photo">Has to be Empty</param>
        /// <returns></returns>
        public override bool SaveNewFaceToBD(string table, string[] fields, string[] data, byte[] photo)
        {
            return false;
        }

        /// <summary>
        /// Not implemented
        /// </summary>
        /// <param name="table">Has to be Empty</param>
        /// <param name="field">Has to be Empty</param>
        /// <param name="condition">Has to be Empty</param>
        /// <param name="image">Has to be Empty</param>
        /// <returns></returns>
        public override bool ModifyFaceInDB(string table, string field, string condition, byte[] image)
        {
            return false;
        }

        /// <summary>
        /// Not implemented
        /// </summary>
        /// <param name="image">Has to be Empty</param>
        /// <param name="table">Has to be Empty</param>
        /// <param name="field">Has to be Empty</param>
        /// <param name="condition">Has to be Empty</param>
        /// <returns></returns>
        public override bool PictureBoxToBD(Image image, string table, string field, string condition)
        {
            return false;
        }

        /// <summary>
        /// Same as Query() but for SQLite (starts a connection, executes an SQL query and closes the connection)
        /// </summary>
        /// <param name="query"></param>
        /// <param name="useTransaction"></param>
        public override void Query(string query, bool useTransaction)
        {
            // The placeholder is replaced across the whole query text, including inside string
            // literals.
            query = query.Replace("[c]", m_companyId);

            try
            {
                if (!useTransaction)
                {
                    m_cnn = new SQLiteConnection(connectionString);
                    using (SQLiteCommand dbcmd = new SQLiteCommand(query, (SQLiteConnection)m_cnn))
                    {
                        m_cnn.Open();
                        // With CloseConnection, closing the reader also closes m_cnn. The using
                        // block disposes only the command, and the reader stays open for the
                        // caller.
                        m_dr = dbcmd.ExecuteReader(CommandBehavior.CloseConnection);
                    }
                }
                else
                {
                    // The transaction starts on the first transactional call and is reused until
                    // it is committed, rolled back or closed. It always uses ReadCommitted,
                    // whatever TransactionIsolationLevel holds.
                    if (!IsTransactionOpen())
                    {
                        m_transactionCnn = new SQLiteConnection(connectionString);
                        m_transactionCnn.Open();
                        m_transaction = m_transactionCnn.BeginTransaction(IsolationLevel.ReadCommitted);
                    }

                    SQLiteCommand dbcmd = new SQLiteCommand(query, (SQLiteConnection)m_transactionCnn, (SQLiteTransaction)m_transaction);
                    m_dr = dbcmd.ExecuteReader();
                }

                // Cleared on success, so HasErrors reports only this call.
                HasErrors = false;
            }
            catch (SQLiteException sqle)
            {
                Err.Code = sqle.ErrorCode.ToString();
                Err.Description = string.Format("Query: {2}{0}\r\nSQLite error: {2}{1}", query, sqle.Message, '\r');
                HasErrors = true;
            }
            catch (System.InvalidOperationException ioe)
            {
                Err.Code = "-1";
                Err.Description = string.Format("Query: {2}{0}\r\nSQLite error: {2}{1}", query, ioe.Message, '\r');
                HasErrors = true;
            }

            // A query that failed outside a transaction gives no reader to close its connection.
            if (HasErrors && !useTransaction)
            {
                CloseConnection(false);
            }
        }

        public override bool TransactionSave(string table, string[] columns, string[] values)
        {
            // Escapes the caller's array in place, like Save. Any "[c]" inside a value is also
            // replaced later, because TransactionalNonQuery substitutes across the whole query.
            for (int i = 0; i < values.Length; i++)
                values[i] = values[i].Replace("'", "''");

            var query = string.Format("INSERT INTO {0} ([{1}]) VALUES ('{2}')", table.Replace("[c]", m_companyId), string.Join("],[", columns), string.Join("', '", values));
            return TransactionalNonQuery(query);
        }

        public override bool TransactionSave(string table, string[] columns, string[] values, string key)
        {
            string query;
            string[] setValues = new string[columns.Length];
            for (int i = 0; i < columns.Length; i++)
            {
                setValues[i] = string.Format("[{0}] = '{1}'", columns[i], values[i].Replace("'", "''"));
            }

            if (key == string.Empty)
            {
                query = string.Format("UPDATE {0} SET {1}", table.Replace("[c]", m_companyId), string.Join(", ", setValues));
            }
            else
            {
                query = string.Format("UPDATE {0} SET {1} WHERE {2}", table.Replace("[c]", m_companyId), string.Join(", ", setValues), key);
            }

            return TransactionalNonQuery(query);
        }

        /// <summary>
        /// Same as NonQuery, but runs as part of a transaction.
        /// </summary>
        /// <param name="query">The SQL instruction to execute</param>
        /// <returns>Wheter the query was executed successfully or not.</returns>
        public override bool TransactionalNonQuery(string query)
        {
            // Replaced across the whole statement, so "[c]" inside quoted values becomes the
            // company id too.
            query = query.Replace("[c]", m_companyId);

            try
            {
                // A failed statement does not roll back. The transaction stays open, and the
                // caller decides between CommitTransaction and RollbackTransaction.
                if (!IsTransactionOpen())
                {
                    m_transactionCnn = new SQLiteConnection(connectionString);
                    m_transactionCnn.Open();
                    m_transaction = m_transactionCnn.BeginTransaction(IsolationLevel.ReadCommitted);
                }

                using (SQLiteCommand dbcmd = new SQLiteCommand(query, (SQLiteConnection)m_transactionCnn))
                {
                    dbcmd.Transaction = (SQLiteTransaction)m_transaction;
                    dbcmd.ExecuteNonQuery();
                    HasErrors = false;
                }
            }
            catch (SQLiteException sqle)
            {
                Err.Code = sqle.ErrorCode.ToString();
                Err.Description = string.Format("Query: {2}{0}\r\nSQLite error: {2}{1}", query, sqle.Message, '\r');
                HasErrors = true;
            }
            catch (System.InvalidOperationException ioe)
            {
                Err.Code = "-1";
                Err.Description = string.Format("Query: {2}{0}\r\nSQLite error: {2}{1}", query, ioe.Message, '\r');
                HasErrors = true;
            }

            return !HasErrors;
        }

        /// <summary>
        /// Same as Scalar() but runs as part of a transaction.
        /// </summary>
        /// <param name="query">The SQL query to execute</param>
        /// <returns>The contents of the first cell or null</returns>
        public override long TransactionScalar(string query)
        {
            query = query.Replace("[c]", m_companyId);
            // -1 marks failure. HasErrors is not touched here, so failures show only through this
            // value and Err.
            long result = -1;

            try
            {
                if (!IsTransactionOpen())
                {
                    m_transactionCnn = new SQLiteConnection(connectionString);
                    m_transactionCnn.Open();
                    m_transaction = m_transactionCnn.BeginTransaction(IsolationLevel.ReadCommitted);
                }

                System.Object value;
                using (SQLiteCommand dbcmd = new SQLiteCommand(query, (SQLiteConnection)m_transactionCnn, (SQLiteTransaction)m_transaction))
                {
                    value = dbcmd.ExecuteScalar();
                }

                // Both a NULL result and an empty result set give 0.
                if (value == System.DBNull.Value)
                    result = 0;
                else
                    result = System.Convert.ToInt64(value);
            }
            catch (SQLiteException sqle)
            {
                Err.Code = sqle.ErrorCode.ToString();
                Err.Description = string.Format("Query: {2}{0}\r\nSQLite Error: {2}{1}", query, sqle.Message, '\r');
            }
            catch (System.InvalidOperationException ioe)
            {
                Err.Code = "-1";
                Err.Description = query + '\r' + ioe.Message;
            }

            return result;
        }

        /// <summary>
        /// Unused in SQLite.
        /// </summary>
        /// <param name="image">The image to save</param>
        /// <param name="table">The table to save into</param>
        /// <param name="field">The field in the table to save into.</param>
        /// <param name="condition">The intruction that identifies the record to save into</param>
        /// <returns>False</returns>
        public override bool TransactionalPictureBoxToBD(Image image, string table, string field, string condition)
        {
            return false;
        }

        /// <summary>
        /// Gets or sets the current transactionCnn for override purposes.
        /// </summary>
        public override IDbConnection TransactionalConnection
        {
            get
            {
                return m_transactionCnn;
            }
            set
            {
                // A connection of any other type throws InvalidCastException. m_transaction is
                // left as it was.
                m_transactionCnn = (SQLiteConnection)value;
            }
        }

        public override string GetFieldName(int i)
        {
            // Requires a reader from a prior Query. Without one, dr is null and GetName throws.
            System.Data.SQLite.SQLiteDataReader dr = m_dr as SQLiteDataReader;
            return dr.GetName(i);
        }

        public override int FieldCount
        {
            get
            {
                var dataReader = m_dr as SQLiteDataReader;
                // Returns 0 when there is no reader, so column loops such as the one in
                // TransactionFieldExist do nothing.
                if (dataReader != null)
                    return dataReader.FieldCount;

                return 0;
            }
        }

        public override bool HasRows
        {
            get { return m_dr != null && m_dr.HasRows; }
        }

        public override long GetLong(string column)
        {
            return GetLong(column, 0);
        }


        public override long GetLong(string Column, int Default)
        {
            if (m_dr[Column] == System.DBNull.Value) { return Default; };
            return System.Convert.ToInt64(m_dr[Column]);
        }

        /// <summary>
        /// Checks if a table exists in the connected database.
        /// </summary>
        /// <param name="tableName">The name of the table</param>
        /// <returns>true if exists, false if not.</returns>
        public override bool TransactionTableExists(string tableName)
        {
            // TransactionScalar replaces "[c]" in the whole query, so a placeholder in tableName
            // still resolves. A null name compares against '' and gives false.
            return (TransactionScalar("SELECT count(name) FROM sqlite_master WHERE type='table' AND name='" + tableName?.Replace("'", "''") + "'") > 0);
        }


        /// <summary>
        /// Checks whether a database exists
        /// </summary>
        /// <param name="name">Name of database to test</param>
        /// <returns></returns>
        public override bool DatabaseExists(string name)
        {
            // The name is a file path, and a relative path resolves against the process's current
            // directory.
            return System.IO.File.Exists(name);
        }

        /// <summary>
        /// Checks if a certain field exists inside of a table.
        /// </summary>
        /// <param name="table">The table to check</param>
        /// <param name="field">The field to check</param>
        /// <returns>FieldExist.Exist: The field exists, 
        /// FieldExist.NonExist: The field doesn't exist, 
        /// FieldExist.Error: There were errors</returns>
        public override FieldExist TransactionFieldExist(string table, string field)
        {
            FieldExist fieldExists = FieldExist.NotExist;

            // If no transaction is open, this starts one, and it stays open until it is committed,
            // rolled back or closed.
            Query("SELECT * FROM " + table, true);
            if (HasErrors)
            {
                CloseReader();
                return FieldExist.Error;
            }

            for (int i = 0; fieldExists == FieldExist.NotExist && i < FieldCount; i++)
            {
                if (GetFieldName(i).ToUpper() == field.ToUpper())
                {
                    fieldExists = FieldExist.Exist;
                }
            }

            CloseReader();

            return fieldExists;
        }


        public override bool GetNumericSeparators(out string decimalSeparator, out string thousandSeparator)
        {
            // Always reports "." and "," without querying the database.
            decimalSeparator = ".";
            thousandSeparator = ",";
            return true;
        }

        private string connectionString = string.Empty;

        /// <summary>
        /// Setting this replaces the string built in the constructor for every later connection,
        /// including FailIfMissing.
        /// </summary>
        public string ConnectionString
        {
            get => connectionString;
            set => connectionString = value;
        }

        /// <summary>
        /// Stored procedures are not available in SQLite.
        /// </summary>
        /// <param name="procedureName">Name of the procedure in the DB</param>
        /// <param name="parameters">Collection with the parameters for the SP</param>
        /// <returns></returns>
        public override bool ExecuteProcedure(string procedureName, System.Collections.Generic.KeyValuePair<string, object>[] parameters)
        {
            // Throws instead of returning false, so callers must not rely on the boolean result
            // for this driver.
            throw new System.NotSupportedException("Stored procedures are not supported by SQLite.");
        }
    }
}
