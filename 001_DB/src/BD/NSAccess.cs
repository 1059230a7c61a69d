/*
 * Runs SQL against an Access file through OleDb for the NSIDB layer, replacing [c] in each query
 * with the company code from the settings. One-off statements (NonQuery, Scalar, Save, Delete)
 * open and dispose a connection of their own, while Query leaves a reader in m_dr whose connection
 * closes with it. The Transaction* methods and the transactional image update share one connection
 * and one ReadCommitted transaction, opened lazily by OpenTransaction and kept open across calls;
 * this class never commits it itself. Failures go to Err together with the query text, and
 * Navigate builds the Previous/Next record browsing on a fresh instance for each call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace BD
{
    /// <summary>
    /// Access driver (System.Data.OleDb, ACE provider); the database is the .mdb/.accdb file
    /// </summary>
    internal class NSAccess : NSIDB
    {
        /// <summary>
        /// Built once by the constructor, and every connection this driver opens uses it.
        /// </summary>
        private string connectionString = string.Empty;

        public NSAccess(DbSettings databaseSettings)
        {
            m_dbSettings = databaseSettings;
            m_companyId = databaseSettings.CompanyId;
            // Only Database is used: server address, user and password play no part in an Access
            // connection.
            ObtainConnectionString(databaseSettings.Database);
            CurrentServer = ServerType.Access;
        }

        /// <summary>
        /// OleDb cannot create an Access file: fails with Err set
        /// </summary>
        public override bool CreateDatabase(string databaseName)
        {
            SetError("-1", "CREATE DATABASE " + databaseName, "Access databases cannot be created through OleDb");
            return false;
        }

        private void ObtainConnectionString(string database)
        {
            // Example: a Database of C:\data\empresa.accdb gives
            // "Provider=Microsoft.ACE.OLEDB.12.0;Data Source=C:\data\empresa.accdb;".
            connectionString = "Provider=Microsoft.ACE.OLEDB.12.0;Data Source=" + database + ";";
        }

        public override bool NonQuery(string query)
        {
            bool result = false;
            // The using assigns the shared m_cnn field and disposes it on exit, so after the call
            // m_cnn refers to a closed connection.
            using (m_cnn = new OleDbConnection(connectionString))
            {
                try
                {
                    // The [c] replacement happens first, so the query text recorded in Err on
                    // failure already carries the company code.
                    ParseQuery(ref query);
                    m_cnn.Open();
                    using (OleDbCommand command = new OleDbCommand(query, (OleDbConnection)m_cnn))
                    {
                        command.ExecuteNonQuery();
                    }

                    // Reached only when ExecuteNonQuery threw nothing; the affected-row count is
                    // ignored, so an UPDATE that matches no row still returns true.
                    result = true;
                }
                catch (OleDbException ex)
                {
                    SetError(ex.ErrorCode.ToString(), query, ex.Message);
                }
                catch (InvalidOperationException ex)
                {
                    // Errors from outside the provider get code -1 because they carry no OleDb
                    // error number; any other exception type is not caught and reaches the caller.
                    SetError("-1", query, ex.Message);
                }
            }

            return result;
        }

        public override bool TestConnection()
        {
            try
            {
                // Only opening the file is tested; no query is run.
                using (m_cnn = new OleDbConnection(connectionString))
                {
                    m_cnn.Open();
                }

                return true;
            }
            catch (OleDbException ex)
            {
                // E_FAIL: the file cannot be opened
                Err.Code = ex.ErrorCode == -2147467259 ? "6" : ex.ErrorCode.ToString();
                Err.Description = ex.Message;
            }
            catch (Exception ex)
            {
                Err.Code = "-1";
                // The {2} argument is a carriage return, giving "ConnectionString = <string> \r
                // <message>".
                Err.Description = string.Format("ConnectionString = {0} {2} {1}", connectionString, ex.Message, '\r');
            }

            return false;
        }

        public override long Scalar(string query)
        {
            // -1 marks a failure, so callers that test for a count above zero read a failure as
            // "none".
            long res = -1;
            using (m_cnn = new OleDbConnection(connectionString))
            {
                try
                {
                    ParseQuery(ref query);
                    m_cnn.Open();
                    using (OleDbCommand command = new OleDbCommand(query, (OleDbConnection)m_cnn))
                    {
                        object resObj = command.ExecuteScalar();
                        // ExecuteScalar returns null when there is no row, and
                        // Convert.ToInt64(null) is 0, so both "no row" and a NULL value read as 0.
                        res = resObj == DBNull.Value ? 0 : Convert.ToInt64(resObj);
                    }
                }
                catch (OleDbException ex)
                {
                    SetError(ex.ErrorCode.ToString(), query, ex.Message);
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
            // Every value is sent as a quoted text literal, as built by InsertQuery.
            return NonQuery(InsertQuery(table, columns, values));
        }

        public override bool Save(string table, string[] columns, string[] values, string key)
        {
            // An empty or null key leaves out the WHERE clause, so every row of the table is
            // updated.
            return NonQuery(UpdateQuery(table, columns, values, key));
        }

        public override bool Delete(string table)
        {
            // With no condition, every row of the table is deleted.
            return NonQuery("DELETE FROM " + table);
        }

        public override bool Delete(string table, string condition)
        {
            return NonQuery("DELETE FROM " + table + " WHERE " + condition);
        }

        public override NSIDB Previous(string table, string id)
        {
            // DefaultKey is passed as the field to compare when the caller gives only the value.
            return Previous(table, DefaultKey, id);
        }

        public override NSIDB Previous(string table, string idField, string idValue)
        {
            // The id is compared as a quoted literal. Example: with ids A01, A02 and A03, Previous
            // from A01 finds nothing below it, so the fallback returns A03, the last row.
            return Navigate(
                string.Format("SELECT TOP 1 * FROM {0} WHERE {1} < '{2}' ORDER BY {1} DESC", table, idField, EscapeLiteral(idValue)),
                string.Format("SELECT TOP 1 * FROM {0} ORDER BY {1} DESC", table, idField));
        }

        public override NSIDB Previous(string table, string idField, string idValue, string constantKey, string constantValue)
        {
            // Both queries keep constantKey = constantValue, so browsing and its wrap-around stay
            // within that group of rows.
            return Navigate(
                string.Format("SELECT TOP 1 * FROM {0} WHERE {1} < '{2}' AND {3} = '{4}' ORDER BY {1} DESC", table, idField, EscapeLiteral(idValue), constantKey, EscapeLiteral(constantValue)),
                string.Format("SELECT TOP 1 * FROM {0} WHERE {1} = '{2}' ORDER BY {3} DESC", table, constantKey, EscapeLiteral(constantValue), idField));
        }

        public override NSIDB PreviousReport(string table, string idField, string idValue, string idType)
        {
            // Same as the grouped Previous, with the group fixed to the Tipo column.
            return Navigate(
                string.Format("SELECT TOP 1 * FROM {0} WHERE {1} < '{2}' AND Tipo = '{3}' ORDER BY {1} DESC", table, idField, EscapeLiteral(idValue), EscapeLiteral(idType)),
                string.Format("SELECT TOP 1 * FROM {0} WHERE Tipo = '{1}' ORDER BY {2} DESC", table, EscapeLiteral(idType), idField));
        }

        public override NSIDB Next(string table, string id)
        {
            return Next(table, DefaultKey, id);
        }

        public override NSIDB Next(string table, string idField, string idValue)
        {
            // From the highest id the first query is empty, and the ascending fallback returns the
            // lowest row, so Next wraps to the start.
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
            // The last entry of fields receives the photo through the ? placeholder, and data
            // holds the text values of the fields before it. Example: fields Id, Nombre, Foto with
            // data 7, Ana give INSERT INTO T ([Id],[Nombre],[Foto]) VALUES ('7', 'Ana', ?).
            string query = string.Format("INSERT INTO {0} ([{1}]) VALUES ('{2}', ?)", table.Replace("[c]", m_companyId), string.Join("],[", fields), string.Join("', '", data.Select(EscapeLiteral)));
            // [c] is replaced in the table name above because ImageNonQuery runs the query exactly
            // as given, without ParseQuery.
            return ImageNonQuery(query, photo, false);
        }

        public override bool ModifyFaceInDB(string table, string field, string condition, byte[] image)
        {
            // condition is appended as written, so it must begin with WHERE to limit the rows
            // updated, and [c] inside it is not replaced.
            return ImageNonQuery("UPDATE " + table.Replace("[c]", m_companyId) + " SET [" + field + "] = ? " + condition, image, false);
        }

        public override bool PictureBoxToBD(Image image, string table, string field, string condition)
        {
            // The image is stored as JPEG bytes whatever format it was loaded in; field is not put
            // in brackets here, unlike in ModifyFaceInDB.
            return ImageNonQuery("UPDATE " + table.Replace("[c]", m_companyId) + " SET " + field + " = ? " + condition, ImageToBytes(image), false);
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
                    // The connection stays in m_cnn while the reader is open, and
                    // CommandBehavior.CloseConnection closes it when the reader is closed.
                    m_cnn = new OleDbConnection(connectionString);
                    OleDbCommand command = new OleDbCommand(query, (OleDbConnection)m_cnn);
                    m_cnn.Open();
                    m_dr = command.ExecuteReader(CommandBehavior.CloseConnection);
                }
                else
                {
                    // With useTransaction the reader runs on the shared transaction connection, so
                    // it sees rows written earlier in that transaction that are not yet committed.
                    OpenTransaction();
                    OleDbCommand command = new OleDbCommand(query, (OleDbConnection)m_transactionCnn, (OleDbTransaction)m_transaction);
                    m_dr = command.ExecuteReader();
                }

                // IDB.Query checks HasErrors after this call to decide whether to record the
                // error.
                HasErrors = false;
            }
            catch (OleDbException ex)
            {
                SetError(ex.ErrorCode.ToString(), query, ex.Message);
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
            // Runs inside the shared transaction, so other connections see nothing until it is
            // committed.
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
                // The first transactional call opens the transaction, and later calls reuse it.
                OpenTransaction();
                using (OleDbCommand command = new OleDbCommand(query, (OleDbConnection)m_transactionCnn, (OleDbTransaction)m_transaction))
                {
                    command.ExecuteNonQuery();
                }

                HasErrors = false;
            }
            catch (OleDbException ex)
            {
                SetError(ex.ErrorCode.ToString(), query, ex.Message);
                HasErrors = true;
            }
            catch (InvalidOperationException ex)
            {
                SetError("-1", query, ex.Message);
                HasErrors = true;
            }

            // Reports this call alone, because HasErrors is set again on every call.
            return !HasErrors;
        }

        public override long TransactionScalar(string query)
        {
            // -1 on failure and 0 for a NULL or empty result, as in Scalar.
            long res = -1;
            try
            {
                ParseQuery(ref query);
                OpenTransaction();
                using (OleDbCommand command = new OleDbCommand(query, (OleDbConnection)m_transactionCnn, (OleDbTransaction)m_transaction))
                {
                    object resObj = command.ExecuteScalar();
                    res = resObj == DBNull.Value ? 0 : Convert.ToInt64(resObj);
                }
            }
            catch (OleDbException ex)
            {
                SetError(ex.ErrorCode.ToString(), query, ex.Message);
            }
            catch (InvalidOperationException ex)
            {
                SetError("-1", query, ex.Message);
            }

            return res;
        }

        public override bool TransactionalPictureBoxToBD(Image image, string table, string field, string condition)
        {
            // Same as PictureBoxToBD, but the update joins the shared transaction.
            return ImageNonQuery("UPDATE " + table.Replace("[c]", m_companyId) + " SET " + field + " = ? " + condition, ImageToBytes(image), true);
        }

        public override IDbConnection TransactionalConnection
        {
            get
            {
                return m_transactionCnn;
            }
            set
            {
                // Replaces the connection that OpenTransaction and the transactional commands use;
                // a value that is not an OleDbConnection throws InvalidCastException.
                m_transactionCnn = (OleDbConnection)value;
            }
        }

        public override string GetFieldName(int i)
        {
            // Valid only after a Query has left a reader; i runs from 0 to FieldCount - 1.
            return m_dr.GetName(i);
        }

        public override int FieldCount
        {
            get
            {
                // 0 when no query has left a reader.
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
            // name is a file path here, and the database counts as existing when that file exists.
            return File.Exists(name);
        }

        private void ParseQuery(ref string query)
        {
            // Only the company code is replaced; [name] brackets are kept because Access SQL
            // accepts them as identifier quotes.
            query = query.Replace("[c]", m_companyId);
        }

        private static string EscapeLiteral(string value)
        {
            // Doubling quotes lets O'Brien be written inside '...' as 'O''Brien'; null stays null.
            return value == null ? null : value.Replace("'", "''");
        }

        private void SetError(string code, string query, string message)
        {
            Err.Code = code;
            // The {2} argument is a carriage return, giving "Query: \r<query>\r\nAccess error:
            // \r<message>".
            Err.Description = string.Format("Query: {2}{0}\r\nAccess error: {2}{1}", query, message, '\r');
        }

        /// <summary>
        /// Opens the transactional connection and its transaction unless they are open already
        /// </summary>
        private void OpenTransaction()
        {
            // Reusing an open transaction makes successive Transaction* calls one unit of work.
            if (!IsTransactionOpen())
            {
                m_transactionCnn = new OleDbConnection(connectionString);
                m_transactionCnn.Open();
                // Under ReadCommitted, reads in this transaction see only committed data from
                // other connections.
                m_transaction = m_transactionCnn.BeginTransaction(IsolationLevel.ReadCommitted);
            }
        }

        /// <summary>
        /// Runs the query on a new instance and, if it finds no row, the fallback query (wraps around the ends)
        /// </summary>
        private NSIDB Navigate(string query, string fallbackQuery)
        {
            // A new instance keeps the returned reader apart from this one's; the caller reads and
            // closes it.
            NSAccess newDb = new NSAccess(m_dbSettings);
            newDb.Query(query);
            // It wraps only when the first query ran cleanly and found nothing; on error the
            // driver is returned with HasErrors set.
            if (!newDb.HasRows && !newDb.HasErrors)
            {
                // The empty reader is closed before Query opens the fallback's reader on the same
                // instance.
                newDb.CloseReader();
                newDb.Query(fallbackQuery);
            }

            return newDb;
        }

        private static string InsertQuery(string table, string[] columns, string[] values)
        {
            // Values pair with columns by position. Example: table T, columns A and B, values x
            // and O'k give INSERT INTO T ([A],[B]) VALUES ('x', 'O''k').
            return string.Format("INSERT INTO {0} ([{1}]) VALUES ('{2}')", table, string.Join("],[", columns), string.Join("', '", values.Select(EscapeLiteral)));
        }

        private static string UpdateQuery(string table, string[] columns, string[] values, string key)
        {
            // Example: columns A and B, values 1 and 2, key Id = '5' give UPDATE T SET [A] = '1',
            // [B] = '2' WHERE Id = '5'; values needs at least as many entries as columns.
            string setValues = string.Join(", ", columns.Select((column, i) => string.Format("[{0}] = '{1}'", column, EscapeLiteral(values[i]))));
            // key is the WHERE condition without the keyword.
            return string.IsNullOrEmpty(key) ? string.Format("UPDATE {0} SET {1}", table, setValues) : string.Format("UPDATE {0} SET {1} WHERE {2}", table, setValues, key);
        }

        /// <summary>
        /// Runs a query with the image as its ? parameter, on a connection of its own or in the transaction
        /// </summary>
        private bool ImageNonQuery(string query, byte[] image, bool useTransaction)
        {
            // Stays null in the transactional case, so the finally block disposes only a
            // connection that this call opened.
            OleDbConnection connection = null;
            try
            {
                OleDbCommand command;
                if (useTransaction)
                {
                    OpenTransaction();
                    command = new OleDbCommand(query, (OleDbConnection)m_transactionCnn, (OleDbTransaction)m_transaction);
                }
                else
                {
                    connection = new OleDbConnection(connectionString);
                    connection.Open();
                    command = new OleDbCommand(query, connection);
                }

                // Disposes only the command; the transaction connection stays open.
                using (command)
                {
                    // OleDb binds parameters by position, so the name is only a label and the
                    // single ? receives the bytes.
                    command.Parameters.Add("@image", OleDbType.LongVarBinary).Value = image;
                    command.ExecuteNonQuery();
                }

                return true;
            }
            catch (OleDbException ex)
            {
                SetError(ex.ErrorCode.ToString(), query, ex.Message);
            }
            catch (InvalidOperationException ex)
            {
                SetError("-1", query, ex.Message);
            }
            finally
            {
                connection?.Dispose();
            }

            return false;
        }

        private static byte[] ImageToBytes(Image image)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                // Re-encoding as JPEG means the stored bytes come from lossy compression for any
                // source image.
                image.Save(stream, ImageFormat.Jpeg);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Stored procedures are not available in Access.
        /// </summary>
        public override bool ExecuteProcedure(string procedureName, KeyValuePair<string, object>[] parameters)
        {
            throw new NotSupportedException("Stored procedures are not supported by Access.");
        }
    }
}
