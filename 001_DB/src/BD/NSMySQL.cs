/*
 * Runs SQL against a MySQL server through MySql.Data for the NSIDB layer. Every query passes
 * through ParseQuery, which puts the company code in place of [c] and turns the [name] brackets of
 * the shared query text into backticks; values are embedded as escaped literals. One-off calls
 * each open a pooled connection of their own, and Query leaves a reader in m_dr. The Transaction*
 * methods and image updates with useTransaction share one connection and one ReadCommitted
 * transaction, opened by BeginTransactionIfNeeded and not committed here. Failures record the
 * server's error number and the query in Err, and Navigate implements Previous/Next browsing with
 * wrap-around.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using MySql.Data.MySqlClient;

namespace BD
{
    internal class NSMySQL : NSIDB
    {
        /// <summary>
        /// Built once in the constructor; the ConnectionString property at the end can replace it.
        /// </summary>
        private string connectionString = string.Empty;

        public NSMySQL(DbSettings databaseSettings)
        {
            m_dbSettings = databaseSettings;
            m_companyId = databaseSettings.CompanyId;
            // ServerAddress must not be null, because ObtainConnectionString splits it.
            ObtainConnectionString(
                databaseSettings.User,
                databaseSettings.Password,
                databaseSettings.Database,
                databaseSettings.ServerAddress);
            CurrentServer = ServerType.MySql;
        }

        public override bool CreateDatabase(string databaseName)
        {
            // databaseName is inserted as written, with no quoting; ParseQuery would still turn
            // [x] into `x`.
            return NonQuery("CREATE DATABASE " + databaseName);
        }

        private void ObtainConnectionString(string user, string password, string database, string serverAddress)
        {
            string[] serverAddresses = serverAddress.Split(',');
            // Example: "db.local, 3307" gives Server=db.local; Port=3307, while "db.local" alone,
            // or a value with two commas, gives port 3306 and the text before the first comma.
            string port = (serverAddresses.Length == 2 ? serverAddresses[1].Trim() : "3306");
            // Pooling=true lets the many short-lived connections below reuse physical ones.
            connectionString = "Server=" + serverAddresses[0].Trim() + "; Port=" + port + "; Database=" + database + "; User Id=" + user + "; Password=" + password + "; Pooling=true;";
        }

        public override bool NonQuery(string query)
        {
            bool result = false;
            // The using sets the shared m_cnn and disposes it when done.
            using (m_cnn = new MySqlConnection(connectionString))
            {
                try
                {
                    ParseQuery(ref query);
                    m_cnn.Open();
                    using (MySqlCommand nonCmd = new MySqlCommand(query, (MySqlConnection)m_cnn))
                    {
                        nonCmd.ExecuteNonQuery();
                    }

                    // Affected rows are not counted, so a statement that matches nothing still
                    // succeeds.
                    result = true;
                }
                catch (MySqlException ex)
                {
                    // ex.Number is the server's error number, such as 1062 for a duplicate key,
                    // which is how a repeated insert into a keyed table reports here.
                    SetError(ex.Number.ToString(), query, ex.Message);
                }
                catch (InvalidOperationException ex)
                {
                    // Only these two exception types are caught; others reach the caller.
                    SetError("-1", query, ex.Message);
                }
            }

            return result;
        }

        public override bool TestConnection()
        {
            try
            {
                using (m_cnn = new MySqlConnection(connectionString))
                {
                    m_cnn.Open();
                    m_cnn.Close();
                }

                return true;
            }
            catch (MySqlException ex)
            {
                // MySql.Data wraps login errors; the server's number is on the inner exception
                int number = (ex.InnerException as MySqlException)?.Number ?? ex.Number;
                Err.Code = number.ToString();
                // Access denied (1045) is reported as code 1 and unknown database (1049) as code
                // 6, so a missing database gives the same code 6 that NSAccess gives for a file it
                // cannot open.
                if (number == 1045)
                {
                    Err.Code = "1";
                }
                else if (number == 1049)
                {
                    Err.Code = "6";
                }

                Err.Description = ex.Message;
            }
            catch (Exception ex)
            {
                Err.Code = "-1";
                Err.Description = ex.Message;
            }

            return false;
        }

        public override long Scalar(string query)
        {
            // -1 marks failure; a NULL value or no row gives 0, because Convert.ToInt64(null) is
            // 0.
            long res = -1;
            using (m_cnn = new MySqlConnection(connectionString))
            {
                try
                {
                    ParseQuery(ref query);
                    m_cnn.Open();
                    using (MySqlCommand scalarCmd = new MySqlCommand(query, (MySqlConnection)m_cnn))
                    {
                        object resObj = scalarCmd.ExecuteScalar();
                        res = resObj == DBNull.Value ? 0 : Convert.ToInt64(resObj);
                    }
                }
                catch (MySqlException ex)
                {
                    SetError(ex.Number.ToString(), query, ex.Message);
                }
                catch (InvalidOperationException ex)
                {
                    SetError("-1", query, ex.Message);
                }
            }

            return res;
        }

        public override bool Save(string table, string[] columns, string[] values)
        {
            return NonQuery(InsertQuery(table, columns, values));
        }

        public override bool Save(string table, string[] columns, string[] values, string key)
        {
            // An empty key updates every row, as built by UpdateQuery.
            return NonQuery(UpdateQuery(table, columns, values, key));
        }

        public override bool Delete(string table)
        {
            return NonQuery("DELETE FROM " + table);
        }

        public override bool Delete(string table, string condition)
        {
            // condition is the WHERE text without the keyword.
            return NonQuery("DELETE FROM " + table + " WHERE " + condition);
        }

        public override NSIDB Previous(string table, string id)
        {
            return Previous(table, DefaultKey, id);
        }

        public override NSIDB Previous(string table, string idField, string idValue)
        {
            // LIMIT 1 plays the part of Access's TOP 1. Example: with ids 001 to 009, Previous
            // from 001 finds nothing, so the fallback returns 009.
            return Navigate(
                string.Format("SELECT * FROM {0} WHERE {1} < '{2}' ORDER BY {1} DESC LIMIT 1", table, idField, EscapeLiteral(idValue)),
                string.Format("SELECT * FROM {0} ORDER BY {1} DESC LIMIT 1", table, idField));
        }

        public override NSIDB Previous(string table, string idField, string idValue, string constantKey, string constantValue)
        {
            // Both queries keep constantKey = constantValue, so the wrap-around stays within that
            // group.
            return Navigate(
                string.Format("SELECT * FROM {0} WHERE {1} < '{2}' AND {3} = '{4}' ORDER BY {1} DESC LIMIT 1", table, idField, EscapeLiteral(idValue), constantKey, EscapeLiteral(constantValue)),
                string.Format("SELECT * FROM {0} WHERE {1} = '{2}' ORDER BY {3} DESC LIMIT 1", table, constantKey, EscapeLiteral(constantValue), idField));
        }

        public override NSIDB PreviousReport(string table, string idField, string idValue, string idType)
        {
            // Same as the grouped Previous, with the group fixed to the Tipo column.
            return Navigate(
                string.Format("SELECT * FROM {0} WHERE {1} < '{2}' AND Tipo = '{3}' ORDER BY {1} DESC LIMIT 1", table, idField, EscapeLiteral(idValue), EscapeLiteral(idType)),
                string.Format("SELECT * FROM {0} WHERE Tipo = '{1}' ORDER BY {2} DESC LIMIT 1", table, EscapeLiteral(idType), idField));
        }

        public override NSIDB Next(string table, string id)
        {
            return Next(table, DefaultKey, id);
        }

        public override NSIDB Next(string table, string idField, string idValue)
        {
            // From the highest id the first query is empty, and the fallback returns the lowest.
            return Navigate(
                string.Format("SELECT * FROM {0} WHERE {1} > '{2}' ORDER BY {1} ASC LIMIT 1", table, idField, EscapeLiteral(idValue)),
                string.Format("SELECT * FROM {0} ORDER BY {1} ASC LIMIT 1", table, idField));
        }

        public override NSIDB Next(string table, string idField, string idValue, string constantKey, string constantValue)
        {
            return Navigate(
                string.Format("SELECT * FROM {0} WHERE {1} > '{2}' AND {3} = '{4}' ORDER BY {1} ASC LIMIT 1", table, idField, EscapeLiteral(idValue), constantKey, EscapeLiteral(constantValue)),
                string.Format("SELECT * FROM {0} WHERE {1} = '{2}' ORDER BY {3} ASC LIMIT 1", table, constantKey, EscapeLiteral(constantValue), idField));
        }

        public override NSIDB NextReport(string table, string idField, string idValue, string idType)
        {
            return Navigate(
                string.Format("SELECT * FROM {0} WHERE {1} > '{2}' AND Tipo = '{3}' ORDER BY {1} ASC LIMIT 1", table, idField, EscapeLiteral(idValue), EscapeLiteral(idType)),
                string.Format("SELECT * FROM {0} WHERE Tipo = '{1}' ORDER BY {2} ASC LIMIT 1", table, EscapeLiteral(idType), idField));
        }

        /// <summary>
        /// Runs the query on a new driver; when it finds nothing, wraps around with the fallback query.
        /// </summary>
        private NSIDB Navigate(string query, string fallbackQuery)
        {
            // A fresh driver with the same settings leaves this instance's reader and connections
            // untouched; the caller owns the result.
            NSMySQL newDb = new NSMySQL(m_dbSettings);
            newDb.Query(query);
            // It wraps only after a clean, empty first query; a failure returns the driver with
            // HasErrors set.
            if (!newDb.HasRows && !newDb.HasErrors)
            {
                // Closes the empty reader first so the fallback can open its own.
                newDb.CloseReader();
                newDb.Query(fallbackQuery);
            }

            return newDb;
        }

        public override bool SaveNewFaceToBD(string table, string[] fields, string[] data, byte[] photo)
        {
            // The last entry of fields takes the @image blob and data fills the fields before it.
            // Example: fields Id, Foto with data 7 become INSERT INTO T (`Id`,`Foto`) VALUES ('7',
            // @image) after SaveImage's ParseQuery.
            string query = string.Format("INSERT INTO {0} ([{1}]) VALUES ('{2}', @image)", table, string.Join("],[", fields), string.Join("', '", data.Select(d => EscapeLiteral(d)).ToArray()));
            return SaveImage(query, photo, false);
        }

        public override bool ModifyFaceInDB(string table, string field, string condition, byte[] image)
        {
            // condition is appended verbatim, so it must begin with WHERE to restrict the rows
            // updated.
            return SaveImage("UPDATE " + table + " SET [" + field + "] = @image " + condition, image, false);
        }

        public override bool PictureBoxToBD(Image image, string table, string field, string condition)
        {
            // The image is re-encoded as JPEG before it is stored.
            return SaveImage("UPDATE " + table + " SET [" + field + "] = @image " + condition, ImageToBytes(image), false);
        }

        public override bool TransactionalPictureBoxToBD(Image image, string table, string field, string condition)
        {
            // Same update as PictureBoxToBD, run inside the shared transaction.
            return SaveImage("UPDATE " + table + " SET [" + field + "] = @image " + condition, ImageToBytes(image), true);
        }

        private static byte[] ImageToBytes(Image image)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                image.Save(ms, ImageFormat.Jpeg);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Runs a statement that takes the image as its @image blob parameter, alone or in the transaction.
        /// </summary>
        private bool SaveImage(string query, byte[] image, bool useTransaction)
        {
            MySqlConnection conn = null;
            try
            {
                // The whole statement is parsed, so [c] and brackets inside condition are
                // converted as well.
                ParseQuery(ref query);
                if (useTransaction)
                {
                    // The transaction connection stays open after this call; the finally block
                    // disposes only conn.
                    BeginTransactionIfNeeded();
                }
                else
                {
                    conn = new MySqlConnection(connectionString);
                    conn.Open();
                }

                using (MySqlCommand command = useTransaction
                    ? new MySqlCommand(query, (MySqlConnection)m_transactionCnn, (MySqlTransaction)m_transaction)
                    : new MySqlCommand(query, conn))
                {
                    // As a bound parameter, the bytes pass through neither ParseQuery nor
                    // EscapeLiteral.
                    command.Parameters.Add("@image", MySqlDbType.LongBlob).Value = image;
                    command.ExecuteNonQuery();
                }

                return true;
            }
            catch (MySqlException ex)
            {
                SetError(ex.Number.ToString(), query, ex.Message);
            }
            catch (InvalidOperationException ex)
            {
                SetError("-1", query, ex.Message);
            }
            finally
            {
                // conn is null in the transactional case, so nothing shared is disposed.
                conn?.Dispose();
            }

            return false;
        }

        public override void CloseReader()
        {
            CloseConnection(false);
            base.CloseReader();
        }

        public override void Query(string query, bool useTransaction)
        {
            try
            {
                ParseQuery(ref query);
                if (!useTransaction)
                {
                    // m_cnn keeps the reader's connection, which CommandBehavior.CloseConnection
                    // closes together with the reader.
                    m_cnn = new MySqlConnection(connectionString);
                    using (MySqlCommand queryCmd = new MySqlCommand(query, (MySqlConnection)m_cnn))
                    {
                        m_cnn.Open();
                        m_dr = queryCmd.ExecuteReader(CommandBehavior.CloseConnection);
                    }
                }
                else
                {
                    // The reader shares the transaction connection and sees its uncommitted
                    // writes; MySql.Data allows one open reader per connection, so it must be
                    // closed before the next transactional command.
                    BeginTransactionIfNeeded();
                    MySqlCommand queryCmd = new MySqlCommand(query, (MySqlConnection)m_transactionCnn, (MySqlTransaction)m_transaction);
                    m_dr = queryCmd.ExecuteReader();
                }

                // IDB.Query reads HasErrors after this call.
                HasErrors = false;
            }
            catch (MySqlException ex)
            {
                SetError(ex.Number.ToString(), query, ex.Message);
                HasErrors = true;
            }
            catch (InvalidOperationException ex)
            {
                SetError("-1", query, ex.Message);
                HasErrors = true;
            }
        }

        public override bool TransactionSave(string table, string[] columns, string[] values)
        {
            return TransactionalNonQuery(InsertQuery(table, columns, values));
        }

        public override bool TransactionSave(string table, string[] columns, string[] values, string key)
        {
            return TransactionalNonQuery(UpdateQuery(table, columns, values, key));
        }

        private static string InsertQuery(string table, string[] columns, string[] values)
        {
            // Example: columns A and B with values x and it's give INSERT INTO T ([A],[B]) VALUES
            // ('x', 'it''s'), whose brackets ParseQuery later turns into backticks.
            return string.Format("INSERT INTO {0} ([{1}]) VALUES ('{2}')", table, string.Join("],[", columns), string.Join("', '", values.Select(v => EscapeLiteral(v)).ToArray()));
        }

        private static string UpdateQuery(string table, string[] columns, string[] values, string key)
        {
            // One "[column] = 'value'" per column, so values needs at least as many entries as
            // columns.
            string[] valuesDescription = new string[columns.Length];
            for (int i = 0; i < columns.Length; i++)
            {
                valuesDescription[i] = string.Format("[{0}] = '{1}'", columns[i], EscapeLiteral(values[i]));
            }

            string query = string.Format("UPDATE {0} SET {1}", table, string.Join(", ", valuesDescription));
            // Only an empty string leaves out the WHERE. Example: key Id = '5' gives UPDATE T SET
            // [A] = '1' WHERE Id = '5'.
            return key == string.Empty ? query : query + " WHERE " + key;
        }

        public override bool TransactionalNonQuery(string query)
        {
            try
            {
                ParseQuery(ref query);
                // The first transactional call opens the transaction, and later calls reuse it.
                BeginTransactionIfNeeded();
                using (MySqlCommand command = new MySqlCommand(query, (MySqlConnection)m_transactionCnn, (MySqlTransaction)m_transaction))
                {
                    command.ExecuteNonQuery();
                    HasErrors = false;
                }
            }
            catch (MySqlException ex)
            {
                SetError(ex.Number.ToString(), query, ex.Message);
                HasErrors = true;
            }
            catch (InvalidOperationException ex)
            {
                SetError("-1", query, ex.Message);
                HasErrors = true;
            }

            // Reports this call alone, because HasErrors is set on every call.
            return !HasErrors;
        }

        public override long TransactionScalar(string query)
        {
            // -1 on failure and 0 for a NULL or empty result.
            long res = -1;
            try
            {
                ParseQuery(ref query);
                BeginTransactionIfNeeded();
                using (MySqlCommand scalarCmd = new MySqlCommand(query, (MySqlConnection)m_transactionCnn, (MySqlTransaction)m_transaction))
                {
                    object resObj = scalarCmd.ExecuteScalar();
                    res = resObj == DBNull.Value ? 0 : Convert.ToInt64(resObj);
                }
            }
            catch (MySqlException ex)
            {
                SetError(ex.Number.ToString(), query, ex.Message);
            }
            catch (InvalidOperationException ex)
            {
                SetError("-1", query, ex.Message);
            }

            return res;
        }

        /// <summary>
        /// Opens the transaction if there is none. MySql.Data refuses the Snapshot level the provider
        /// hands out, so the level is fixed, as NSSQLite and NSOracle do.
        /// </summary>
        private void BeginTransactionIfNeeded()
        {
            if (!IsTransactionOpen())
            {
                m_transactionCnn = new MySqlConnection(connectionString);
                m_transactionCnn.Open();
                m_transaction = m_transactionCnn.BeginTransaction(IsolationLevel.ReadCommitted);
            }
        }

        public override IDbConnection TransactionalConnection
        {
            get
            {
                return m_transactionCnn;
            }
            set
            {
                // Replaces the connection used by the transactional commands; a value that is not
                // a MySqlConnection throws InvalidCastException.
                m_transactionCnn = (MySqlConnection)value;
            }
        }

        public override string GetFieldName(int i)
        {
            // Valid only after a Query has left a reader; i is zero-based.
            return m_dr.GetName(i);
        }

        public override int FieldCount
        {
            get
            {
                return m_dr != null ? m_dr.FieldCount : 0;
            }
        }

        public override bool HasRows
        {
            get
            {
                return m_dr != null && m_dr.HasRows;
            }
        }

        public override bool TransactionTableExists(string tableName)
        {
            // DATABASE() limits the search to the database of the connection string, and a failed
            // count (-1) reads as false.
            return TransactionScalar("SELECT COUNT(*) FROM information_schema.TABLES WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = '" + EscapeLiteral(tableName) + "'") > 0;
        }

        public override bool DatabaseExists(string name)
        {
            // A failed count (-1) reads as "does not exist".
            return Scalar("SELECT COUNT(*) FROM information_schema.SCHEMATA WHERE SCHEMA_NAME = '" + EscapeLiteral(name) + "'") > 0;
        }

        public override bool GetNumericSeparators(out string decimalSeparator, out string thousandSeparator)
        {
            // Fixed values, not read from the server's settings.
            decimalSeparator = ".";
            thousandSeparator = ",";
            return true;
        }

        /// <summary>
        /// Puts the company id in place of [c] and turns the remaining [name] brackets outside of
        /// string literals into MySQL backticks.
        /// </summary>
        private string ParseQuery(ref string query)
        {
            // [c] is replaced first, so "[c]Tabla" with company 01 becomes "01Tabla" rather than
            // "`c`Tabla".
            query = query.Replace("[c]", m_companyId);
            StringBuilder parsed = new StringBuilder(query.Length);
            // Tracks whether the scan is inside a '...' literal, where brackets are data and stay
            // as they are.
            bool inLiteral = false;
            for (int i = 0; i < query.Length; i++)
            {
                char current = query[i];
                // Inside a literal, a backslash and the next character are copied as a pair, so \'
                // does not end the literal.
                if (inLiteral && current == '\\' && i + 1 < query.Length)
                {
                    parsed.Append(current);
                    current = query[++i];
                }
                else if (current == '\'')
                {
                    // A doubled '' toggles twice and leaves the state unchanged, so 'O''Brien'
                    // stays one literal.
                    inLiteral = !inLiteral;
                }
                else if (!inLiteral && (current == '[' || current == ']'))
                {
                    // Example: SELECT [Nombre] FROM [c]T WHERE x = '[a]' with company 01 gives
                    // SELECT `Nombre` FROM 01T WHERE x = '[a]'.
                    current = '`';
                }

                parsed.Append(current);
            }

            query = parsed.ToString();
            // The result is both assigned through ref and returned; the callers here use only the
            // ref.
            return query;
        }

        /// <summary>
        /// Escapes a value for a MySQL string literal (backslash is an escape character there).
        /// </summary>
        private static string EscapeLiteral(string value)
        {
            // Example: C:\x and O'k become C:\\x and O''k.
            return value == null ? null : value.Replace("\\", "\\\\").Replace("'", "''");
        }

        private void SetError(string code, string query, string message)
        {
            Err.Code = code;
            // The {2} argument is a carriage return, giving "Query: \r<query>\r\nMySQL error:
            // \r<message>".
            Err.Description = string.Format("Query: {2}{0}\r\nMySQL error: {2}{1}", query, message, '\r');
        }

        public override bool ExecuteProcedure(string procedureName, KeyValuePair<string, object>[] parameters)
        {
            bool result = true;
            string query = procedureName;
            using (m_cnn = new MySqlConnection(connectionString))
            {
                try
                {
                    // Example: procedure p with keys a and b gives CALL p(@a,@b); an empty array
                    // gives CALL p(), and a null array throws here and is reported with code -1.
                    query = "CALL " + procedureName + "(" + string.Join(",", parameters.Select(x => "@" + x.Key).ToArray()) + ")";
                    ParseQuery(ref query);
                    m_cnn.Open();
                    using (MySqlCommand command = new MySqlCommand(query, (MySqlConnection)m_cnn))
                    {
                        foreach (KeyValuePair<string, object> parameter in parameters)
                        {
                            // Values go as parameters, so they are never escaped or rewritten by
                            // ParseQuery.
                            command.Parameters.AddWithValue("@" + parameter.Key, parameter.Value);
                        }

                        command.ExecuteNonQuery();
                    }
                }
                catch (MySqlException ex)
                {
                    SetError(ex.Number.ToString(), query, ex.Message);
                    result = false;
                }
                catch (Exception ex)
                {
                    // Unlike the other methods, any exception is caught here, and the call returns
                    // false with code -1.
                    SetError("-1", query, ex.Message);
                    result = false;
                }
            }

            return result;
        }

        /// <summary>
        /// A new value affects only connections opened afterwards, including a transaction not yet
        /// begun.
        /// </summary>
        public string ConnectionString
        {
            get
            {
                return connectionString;
            }
            set
            {
                connectionString = value;
            }
        }
    }
}
