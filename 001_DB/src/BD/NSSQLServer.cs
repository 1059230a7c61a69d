/*
 * Implements the shared database interface for SQL Server by building SQL text, running it through
 * SqlClient and recording failures in Err instead of throwing. One-shot calls open and dispose a
 * connection of their own, while the transactional calls share a single connection and transaction
 * that OpenTransaction opens on first use and that this class never commits. Query leaves a live
 * data reader in m_dr for the inherited row accessors, so a caller must call CloseReader
 * afterwards. The "[c]" placeholder in table names is replaced with the company id, and string
 * values are quoted with single quotes doubled.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace BD
{
    /// <summary>
    /// SQL Server driver (System.Data.SqlClient)
    /// </summary>
    internal class NSSQLServer : NSIDB
    {
        /// <summary>
        /// Built once by the constructor from the settings and reused by every connection this
        /// instance opens.
        /// </summary>
        private string connectionString = string.Empty;

        public NSSQLServer(DbSettings databaseSettings)
        {
            m_dbSettings = databaseSettings;
            m_companyId = databaseSettings.CompanyId;
            // Must run before any query method, since each of them opens its connection from the
            // string built here.
            ObtainConnectionString(
                databaseSettings.User,
                databaseSettings.Password,
                databaseSettings.Database,
                databaseSettings.DbAuthentificationSystem,
                databaseSettings.ServerAddress);
            CurrentServer = ServerType.SqlServer;
        }

        public override bool CreateDatabase(string databaseName)
        {
            // Doubling "]" keeps the name inside the brackets, so "a]b" becomes [a]]b] and is not
            // read as the end of the identifier.
            return NonQuery("CREATE DATABASE [" + databaseName.Replace("]", "]]") + "]");
        }

        /// <summary>
        /// Builds the connection string; the server address is "host" or "host,port", as SQL Server reads it
        /// </summary>
        private void ObtainConnectionString(string user, string password, string database, AuthentificationSystem authentificationSystem, string serverAddress)
        {
            // The values are joined in as they stand, so a ';' inside any of them would start a
            // new connection string keyword.
            connectionString = "Data Source=" + serverAddress + ";Initial Catalog=" + database + ";";
            if (authentificationSystem == AuthentificationSystem.TrustedConnection)
            {
                connectionString += "Integrated Security=SSPI;";
            }
            else
            {
                connectionString += "User ID=" + user + ";Password=" + password + ";";
            }
        }

        public override bool NonQuery(string query)
        {
            bool result = false;
            // Each call gets a new connection, disposed when the block ends, so it never sees the
            // open transaction.
            using (m_cnn = new SqlConnection(connectionString))
            {
                try
                {
                    // Inside the try so that a failure is reported with the query after the
                    // company id was put in.
                    ParseQuery(ref query);
                    m_cnn.Open();
                    using (SqlCommand command = new SqlCommand(query, (SqlConnection)m_cnn))
                    {
                        command.ExecuteNonQuery();
                    }

                    result = true;
                }
                catch (SqlException ex)
                {
                    // The SQL Server error number becomes the error code, and errors are stored
                    // rather than thrown, so callers have to check the returned false.
                    SetError(ex.Number.ToString(), query, ex.Message);
                }
                catch (InvalidOperationException ex)
                {
                    SetError("-1", query, ex.Message);
                }
            }

            return result;
        }

        public override bool TestConnection()
        {
            try
            {
                // Only opens and closes a connection, which checks the server, the login and
                // access to the database together.
                using (m_cnn = new SqlConnection(connectionString))
                {
                    m_cnn.Open();
                }

                return true;
            }
            catch (SqlException ex)
            {
                // 4060: the login cannot open the database
                Err.Code = ex.Number == 4060 ? "6" : ex.Number.ToString();
                Err.Description = ex.Message;
            }
            catch (Exception ex)
            {
                Err.Code = "-1";
                // The password is masked before the connection string goes into the error text, so
                // "Password=x;" shows as "Password=****;" and '\r' separates it from the message.
                Err.Description = string.Format("ConnectionString = {0} {2} {1}", Regex.Replace(connectionString, "Password=[^;]*", "Password=****", RegexOptions.IgnoreCase), ex.Message, '\r');
            }

            return false;
        }

        public override long Scalar(string query)
        {
            // -1 is the failure value, while 0 covers a NULL result and also no row at all,
            // because ExecuteScalar then gives null and Convert.ToInt64(null) is 0.
            long res = -1;
            using (m_cnn = new SqlConnection(connectionString))
            {
                try
                {
                    ParseQuery(ref query);
                    m_cnn.Open();
                    using (SqlCommand command = new SqlCommand(query, (SqlConnection)m_cnn))
                    {
                        object resObj = command.ExecuteScalar();
                        res = resObj == DBNull.Value ? 0 : Convert.ToInt64(resObj);
                    }
                }
                catch (SqlException ex)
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
            // The key is the whole WHERE condition, and a null or empty key updates every row of
            // the table.
            return NonQuery(UpdateQuery(table, columns, values, key));
        }

        public override bool Delete(string table)
        {
            // Removes every row of the table, and the condition in the next overload is spliced in
            // as raw SQL.
            return NonQuery("DELETE FROM " + table);
        }

        public override bool Delete(string table, string condition)
        {
            return NonQuery("DELETE FROM " + table + " WHERE " + condition);
        }

        public override NSIDB Previous(string table, string id)
        {
            return Previous(table, DefaultKey, id);
        }

        /// <summary>
        /// Picks the nearest row below the given id, or wraps to the highest id when there is none:
        /// with ids 3, 7 and 9, going back from 3 lands on 9.
        /// </summary>
        public override NSIDB Previous(string table, string idField, string idValue)
        {
            return Navigate(
                string.Format("SELECT TOP 1 * FROM {0} WHERE {1} < '{2}' ORDER BY {1} DESC", table, idField, EscapeLiteral(idValue)),
                string.Format("SELECT TOP 1 * FROM {0} ORDER BY {1} DESC", table, idField));
        }

        /// <summary>
        /// Same walk restricted to rows whose constantKey column equals constantValue, and the wrap
        /// also stays inside that group.
        /// </summary>
        public override NSIDB Previous(string table, string idField, string idValue, string constantKey, string constantValue)
        {
            return Navigate(
                string.Format("SELECT TOP 1 * FROM {0} WHERE {1} < '{2}' AND {3} = '{4}' ORDER BY {1} DESC", table, idField, EscapeLiteral(idValue), constantKey, EscapeLiteral(constantValue)),
                string.Format("SELECT TOP 1 * FROM {0} WHERE {1} = '{2}' ORDER BY {3} DESC", table, constantKey, EscapeLiteral(constantValue), idField));
        }

        /// <summary>
        /// Like Previous, but limited to rows with the given value in the Tipo column.
        /// </summary>
        public override NSIDB PreviousReport(string table, string idField, string idValue, string idType)
        {
            return Navigate(
                string.Format("SELECT TOP 1 * FROM {0} WHERE {1} < '{2}' AND Tipo = '{3}' ORDER BY {1} DESC", table, idField, EscapeLiteral(idValue), EscapeLiteral(idType)),
                string.Format("SELECT TOP 1 * FROM {0} WHERE Tipo = '{1}' ORDER BY {2} DESC", table, EscapeLiteral(idType), idField));
        }

        public override NSIDB Next(string table, string id)
        {
            return Next(table, DefaultKey, id);
        }

        /// <summary>
        /// Mirror of Previous: the nearest higher id, or the lowest when the given id is already
        /// last, so with ids 3, 7 and 9, going forward from 9 lands on 3.
        /// </summary>
        public override NSIDB Next(string table, string idField, string idValue)
        {
            return Navigate(
                string.Format("SELECT TOP 1 * FROM {0} WHERE {1} > '{2}' ORDER BY {1} ASC", table, idField, EscapeLiteral(idValue)),
                string.Format("SELECT TOP 1 * FROM {0} ORDER BY {1} ASC", table, idField));
        }

        public override NSIDB Next(string table, string idField, string idValue, string constantKey, string constantValue)
        {
            return Navigate(
                string.Format("SELECT TOP 1 * FROM {0} WHERE {1} > '{2}' AND {3} = '{4}' ORDER BY {1} ASC", table, idField, EscapeLiteral(idValue), constantKey, EscapeLiteral(constantValue)),
                string.Format("SELECT TOP 1 * FROM {0} WHERE {1} = '{2}' ORDER BY {3} ASC", table, constantKey, EscapeLiteral(constantValue), idField));
        }

        public override NSIDB NextReport(string table, string idField, string idValue, string idType)
        {
            return Navigate(
                string.Format("SELECT TOP 1 * FROM {0} WHERE {1} > '{2}' AND Tipo = '{3}' ORDER BY {1} ASC", table, idField, EscapeLiteral(idValue), EscapeLiteral(idType)),
                string.Format("SELECT TOP 1 * FROM {0} WHERE Tipo = '{1}' ORDER BY {2} ASC", table, EscapeLiteral(idType), idField));
        }

        public override bool SaveNewFaceToBD(string table, string[] fields, string[] data, byte[] photo)
        {
            // The image takes the last column, so fields needs one entry more than data: fields A,
            // B, Photo and data x, y give INSERT INTO t ([A],[B],[Photo]) VALUES ('x', 'y',
            // @image).
            string query = string.Format("INSERT INTO {0} ([{1}]) VALUES ('{2}', @image)", table.Replace("[c]", m_companyId), string.Join("],[", fields), string.Join("', '", data.Select(EscapeLiteral)));
            // ImageNonQuery skips ParseQuery, which is why "[c]" in the table name is replaced by
            // hand here and in the other image methods.
            return ImageNonQuery(query, photo, false);
        }

        public override bool ModifyFaceInDB(string table, string field, string condition, byte[] image)
        {
            // The condition follows the SET clause directly, so the caller has to include the
            // WHERE keyword itself.
            return ImageNonQuery("UPDATE " + table.Replace("[c]", m_companyId) + " SET [" + field + "] = @image " + condition, image, false);
        }

        public override bool PictureBoxToBD(Image image, string table, string field, string condition)
        {
            return ImageNonQuery("UPDATE " + table.Replace("[c]", m_companyId) + " SET " + field + " = @image " + condition, ImageToBytes(image), false);
        }

        public override void CloseReader()
        {
            // Closes the connection before the base class closes the reader.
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
                    // The connection is not disposed here: it lives as long as the reader, and
                    // CommandBehavior.CloseConnection closes it when the reader is closed.
                    m_cnn = new SqlConnection(connectionString);
                    SqlCommand command = new SqlCommand(query, (SqlConnection)m_cnn);
                    m_cnn.Open();
                    m_dr = command.ExecuteReader(CommandBehavior.CloseConnection);
                }
                else
                {
                    OpenTransaction();
                    // In the transactional case the reader runs on the shared connection, which
                    // stays open after the reader closes.
                    SqlCommand command = new SqlCommand(query, (SqlConnection)m_transactionCnn, (SqlTransaction)m_transaction);
                    m_dr = command.ExecuteReader();
                }

                // HasErrors is reset on success so that an earlier failure doesn't mask this
                // result.
                HasErrors = false;
            }
            catch (SqlException ex)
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

        public override bool TransactionalNonQuery(string query)
        {
            try
            {
                ParseQuery(ref query);
                // Opens the transaction only if none is open, so several calls in a row join one
                // transaction, and the statement stays uncommitted after this returns.
                OpenTransaction();
                using (SqlCommand command = new SqlCommand(query, (SqlConnection)m_transactionCnn, (SqlTransaction)m_transaction))
                {
                    command.ExecuteNonQuery();
                }

                HasErrors = false;
            }
            catch (SqlException ex)
            {
                SetError(ex.Number.ToString(), query, ex.Message);
                HasErrors = true;
            }
            catch (InvalidOperationException ex)
            {
                SetError("-1", query, ex.Message);
                HasErrors = true;
            }

            return !HasErrors;
        }

        public override long TransactionScalar(string query)
        {
            // Returns -1 on failure and 0 for a NULL result, like Scalar, but leaves HasErrors as
            // it was.
            long res = -1;
            try
            {
                ParseQuery(ref query);
                OpenTransaction();
                using (SqlCommand command = new SqlCommand(query, (SqlConnection)m_transactionCnn, (SqlTransaction)m_transaction))
                {
                    object resObj = command.ExecuteScalar();
                    res = resObj == DBNull.Value ? 0 : Convert.ToInt64(resObj);
                }
            }
            catch (SqlException ex)
            {
                SetError(ex.Number.ToString(), query, ex.Message);
            }
            catch (InvalidOperationException ex)
            {
                SetError("-1", query, ex.Message);
            }

            return res;
        }

        public override bool TransactionalPictureBoxToBD(Image image, string table, string field, string condition)
        {
            return ImageNonQuery("UPDATE " + table.Replace("[c]", m_companyId) + " SET " + field + " = @image " + condition, ImageToBytes(image), true);
        }

        public override IDbConnection TransactionalConnection
        {
            get
            {
                return m_transactionCnn;
            }
            set
            {
                // The cast means only a SqlConnection can be assigned, and any other provider's
                // connection throws InvalidCastException.
                m_transactionCnn = (SqlConnection)value;
            }
        }

        public override string GetFieldName(int i)
        {
            return m_dr.GetName(i);
        }

        public override int FieldCount
        {
            get
            {
                // Returns 0 rather than failing when no query has run or the reader was cleared.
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

        public override bool DatabaseExists(string name)
        {
            // Scalar returns -1 on error, so a failed check also reports that the database doesn't
            // exist.
            return Scalar("SELECT COUNT(*) FROM sys.databases WHERE name = '" + EscapeLiteral(name) + "'") > 0;
        }

        private void ParseQuery(ref string query)
        {
            // Every "[c]" in the query, not only in table names, becomes the company id.
            query = query.Replace("[c]", m_companyId);
        }

        private static string EscapeLiteral(string value)
        {
            // Doubling quotes keeps a value inside its literal, so O'Neil is sent as 'O''Neil';
            // null stays null, and string.Join turns it into an empty string.
            return value == null ? null : value.Replace("'", "''");
        }

        private void SetError(string code, string query, string message)
        {
            Err.Code = code;
            // The '\r' fills the {2} slots, so query and message each start on a new line after
            // their labels.
            Err.Description = string.Format("Query: {2}{0}\r\nSql Server error: {2}{1}", query, message, '\r');
        }

        /// <summary>
        /// Opens the transactional connection and its transaction unless they are open already
        /// </summary>
        private void OpenTransaction()
        {
            // IsTransactionOpen decides whether a new connection and ReadCommitted transaction are
            // needed, and an open one is reused as it is.
            if (!IsTransactionOpen())
            {
                m_transactionCnn = new SqlConnection(connectionString);
                m_transactionCnn.Open();
                m_transaction = m_transactionCnn.BeginTransaction(IsolationLevel.ReadCommitted);
            }
        }

        /// <summary>
        /// Runs the query on a new instance and, if it finds no row, the fallback query (wraps around the ends)
        /// </summary>
        private NSIDB Navigate(string query, string fallbackQuery)
        {
            // A separate instance gets its own reader and connection, which leaves this instance's
            // reader untouched and leaves the returned one for the caller to close.
            NSSQLServer newDb = new NSSQLServer(m_dbSettings);
            newDb.Query(query);
            // The fallback runs only when the first query succeeded but found nothing, so an error
            // is returned as is and not hidden by the wrap-around.
            if (!newDb.HasRows && !newDb.HasErrors)
            {
                newDb.CloseReader();
                newDb.Query(fallbackQuery);
            }

            return newDb;
        }

        private static string InsertQuery(string table, string[] columns, string[] values)
        {
            // Columns and values pair up by position: columns A, B and values 1, x'y give INSERT
            // INTO t ([A],[B]) VALUES ('1', 'x''y').
            return string.Format("INSERT INTO {0} ([{1}]) VALUES ('{2}')", table, string.Join("],[", columns), string.Join("', '", values.Select(EscapeLiteral)));
        }

        private static string UpdateQuery(string table, string[] columns, string[] values, string key)
        {
            // Each column takes the value at the same index, so columns A, B and values 1, 2 give
            // [A] = '1', [B] = '2', and a shorter values array throws IndexOutOfRangeException.
            string setValues = string.Join(", ", columns.Select((column, i) => string.Format("[{0}] = '{1}'", column, EscapeLiteral(values[i]))));
            return string.IsNullOrEmpty(key) ? string.Format("UPDATE {0} SET {1}", table, setValues) : string.Format("UPDATE {0} SET {1} WHERE {2}", table, setValues, key);
        }

        /// <summary>
        /// Runs a query with the image as its @image parameter, on a connection of its own or in the transaction
        /// </summary>
        private bool ImageNonQuery(string query, byte[] image, bool useTransaction)
        {
            // Stays null in the transactional case, so the finally block disposes only a
            // connection opened by this call.
            SqlConnection connection = null;
            try
            {
                SqlCommand command;
                if (useTransaction)
                {
                    OpenTransaction();
                    command = new SqlCommand(query, (SqlConnection)m_transactionCnn, (SqlTransaction)m_transaction);
                }
                else
                {
                    connection = new SqlConnection(connectionString);
                    connection.Open();
                    command = new SqlCommand(query, connection);
                }

                using (command)
                {
                    // The bytes go in as a typed parameter, not as text, which is why each image
                    // query keeps the literal @image.
                    command.Parameters.Add("@image", SqlDbType.Image).Value = image;
                    command.ExecuteNonQuery();
                }

                return true;
            }
            catch (SqlException ex)
            {
                SetError(ex.Number.ToString(), query, ex.Message);
            }
            catch (InvalidOperationException ex)
            {
                SetError("-1", query, ex.Message);
            }
            finally
            {
                // The transactional connection is left open so the update remains part of the
                // pending transaction.
                connection?.Dispose();
            }

            return false;
        }

        private static byte[] ImageToBytes(Image image)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                // Always encodes as JPEG, whatever format the image was loaded from.
                image.Save(stream, ImageFormat.Jpeg);
                return stream.ToArray();
            }
        }

        public override bool ExecuteProcedure(string procedureName, KeyValuePair<string, object>[] parameters)
        {
            bool result = true;
            using (m_cnn = new SqlConnection(connectionString))
            {
                try
                {
                    m_cnn.Open();
                    // The procedure name is not passed through ParseQuery, so a "[c]" in it is
                    // sent unchanged.
                    using (SqlCommand command = new SqlCommand(procedureName, (SqlConnection)m_cnn))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        foreach (KeyValuePair<string, object> parameter in parameters)
                        {
                            // A null value is swapped for DBNull.Value, because a parameter whose
                            // value is null is not sent to the procedure.
                            command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
                        }

                        command.ExecuteNonQuery();
                    }
                }
                catch (SqlException ex)
                {
                    SetError(ex.Number.ToString(), procedureName, ex.Message);
                    result = false;
                }
                catch (Exception ex)
                {
                    SetError("-1", procedureName, ex.Message);
                    result = false;
                }
            }

            return result;
        }
    }
}
