/*
 * Runs SQL against PostgreSQL through Npgsql for the shared NSIDB base, building a connection
 * string from DbSettings when the object is created. Most text queries pass through ParseQuery,
 * which puts the company id in place of [c] and strips square brackets outside literals, so
 * bracket-quoted SQL reaches the server as plain identifiers. Non-transactional calls open a new
 * pooled connection each time. Transactional calls share m_transactionCnn and m_transaction, which
 * the first such call opens with m_transactionIsolationLevel. Failures are written to Err and
 * HasErrors, or shown by a false or -1 return, instead of being thrown; Previous and Next return a
 * new instance that holds an open reader.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using CommonData.ErrorCodes;
using Npgsql;
using NpgsqlTypes;

namespace BD
{
    internal class NSPostgresSQL : NSIDB
    {
        /// <summary>
        /// Read by every connection this instance opens; the constructor fills it and the
        /// ConnectionString property can replace it later.
        /// </summary>
        private string connectionString = string.Empty;

        public NSPostgresSQL(DbSettings databaseSettings)
        {
            // Kept so the Previous and Next methods can build sibling instances with the same
            // settings.
            m_dbSettings = databaseSettings;
            m_companyId = databaseSettings.CompanyId;
            // The address may carry a port after a comma; the authentication type is passed in,
            // but the string built below does not use it.
            ObtainConnectionString(
                databaseSettings.User,
                databaseSettings.Password,
                databaseSettings.Database,
                (int)databaseSettings.DbAuthentificationSystem,
                databaseSettings.ServerAddress);
            CurrentServer = ServerType.PostgreSQL;
        }

        public override bool CreateDatabase(string databaseName)
        {
            return NonQuery("CREATE DATABASE " + databaseName);
        }

        private void ObtainConnectionString(string user, string password, string database, int AuthentificationType, string ServerAddress)
        {
            // Example: "host,5433" gives Server=host; Port=5433, and "host" alone gives port 5432.
            // Three comma parts also fall back to 5432, and only the first part is used.
            string[] ServerAddresses = ServerAddress.Split(',');
            ServerAddress = ServerAddresses[0];
            string port = (ServerAddresses.Length == 2 ? ServerAddresses[1] : "5432");
            connectionString = "Server=" + ServerAddress + "; Port=" + port + "; Database=" + database + "; User Id=" + user + "; Password=" + password + "; Pooling=true;";
        }
        /// <summary>
        /// Builds the same string as ObtainConnectionString for any given settings, but only
        /// returns it; the connectionString field is left as it is.
        /// </summary>
        public string ReturnConnectionString(string user, string password, string database, int authentificationType, string serverAddress)
        {
            string[] serverAddresses = serverAddress.Split(',');
            serverAddress = serverAddresses[0];
            string port = (serverAddresses.Length == 2 ? serverAddresses[1] : "5432");
            return "Server=" + serverAddress + "; Port=" + port + "; Database=" + database + "; User Id=" + user + "; Password=" + password + "; Pooling=true;";
        }
        /// <summary>
        /// Assigns each new connection to m_cnn, and the using block disposes it on exit. Returns
        /// true only when ExecuteNonQuery finishes. PostgresException and InvalidOperationException
        /// are written to Err; any other exception type reaches the caller.
        /// </summary>
        public override bool NonQuery(string query)
        {
            bool result = false;
            using (m_cnn = new NpgsqlConnection(connectionString))
            {
                try
                {
                    // The query is passed by ref, so the error text below shows the rewritten SQL
                    // rather than the caller's.
                    ParseQuery(ref query);
                    m_cnn.Open();
                    using (NpgsqlCommand nonCmd = new NpgsqlCommand(query, (NpgsqlConnection)m_cnn))
                    {
                        nonCmd.ExecuteNonQuery();
                    }

                    result = true;
                }
                catch (PostgresException ex)
                {
                    Err.Code = ex.ErrorCode.ToString();
                    // Argument {2} is '\r', so the text reads "Query: \r<query>\r\nPostgreSQL
                    // error: \r<message>".
                    Err.Description = string.Format("Query: {2}{0}\r\nPostgreSQL error: {2}{1}", query, ex.Message, '\r');
                }
                catch (InvalidOperationException ex)
                {
                    Err.Code = "-1";
                    Err.Description = string.Format("Query: {2}{0}\r\nPostgreSQL error: {2}{1}", query, ex.Message, '\r');
                }
            }

            return result;
        }

        /// <summary>
        /// Checks connectivity by opening and closing one connection; nothing is executed.
        /// </summary>
        public override bool TestConnection()
        {
            try
            {
                using (m_cnn = new NpgsqlConnection(connectionString))
                {
                    m_cnn.Open();
                    m_cnn.Close();
                    m_cnn.Dispose();
                }

                return true;
            }
            catch (PostgresException ex)
            {
                Err.Code = ex.ErrorCode.ToString();
                // Two provider error codes are turned into the application codes "1" and "6"; any
                // other code is kept as its number in text form.
                if (ex.ErrorCode == 1)
                {
                    Err.Code = "1";
                }
                else if (ex.ErrorCode == -2147467259)
                {
                    Err.Code = "6";
                }

                Err.Description = ex.Message;
            }
            catch (Exception ex)
            {
                Err.Code = "-1";
                // The connection string is reported with the password value masked.
                Err.Description = string.Format("ConnectionString = {0} {2} {1}", ConnectionStringWithoutPassword(), ex.Message, '\r');
            }

            return false;
        }

        /// <summary>
        /// Example: "...User Id=u; Password=abc; Pooling=true;" finds "Password=" and then the ';'
        /// after abc, keeps that ';' and the rest as the tail, and gives "...Password=****;
        /// Pooling=true;". When no ';' follows, the tail is empty.
        /// </summary>
        private string ConnectionStringWithoutPassword()
        {
            if (string.IsNullOrEmpty(connectionString))
            {
                return connectionString;
            }

            int start = connectionString.IndexOf("Password=", StringComparison.OrdinalIgnoreCase);
            if (start < 0)
            {
                return connectionString;
            }

            int end = connectionString.IndexOf(';', start);
            string tail = end < 0 ? string.Empty : connectionString.Substring(end);
            return connectionString.Substring(0, start) + "Password=****" + tail;
        }

        /// <summary>
        /// Returns -1 after a recorded error, 0 for DBNull, and otherwise the value converted to
        /// long. When there are no rows, ExecuteScalar returns null, and Convert.ToInt64(null)
        /// gives 0.
        /// </summary>
        public override long Scalar(string query)
        {
            long res = -1;
            using (m_cnn = new NpgsqlConnection(connectionString))
            {
                try
                {
                    ParseQuery(ref query);
                    m_cnn.Open();
                    using (NpgsqlCommand scalarCmd = new NpgsqlCommand(query, (NpgsqlConnection)m_cnn))
                    {
                        object resObj = scalarCmd.ExecuteScalar();
                        if (resObj == DBNull.Value)
                        {
                            res = 0;
                        }
                        else
                        {
                            res = Convert.ToInt64(resObj);
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    Err.Code = ex.ErrorCode.ToString();
                    Err.Description = string.Format("Query: {2}{0}\r\nPostgreSQL error: {2}{1}", query, ex.Message, '\r');
                }
                catch (InvalidOperationException ex)
                {
                    Err.Code = "-1";
                    Err.Description = string.Format("Query: {2}{0}\r\nPostgreSQL error: {2}{1}", query, ex.Message, '\r');
                }
            }

            return res;
        }

        /// <summary>
        /// The quote doubling writes back into the caller's array. Example: columns {a,b}, values
        /// {x, O'k} give INSERT INTO t ([a],[b]) VALUES ('x', 'O''k'), which ParseQuery turns into
        /// INSERT INTO t (a,b) VALUES ('x', 'O''k').
        /// </summary>
        public override bool Save(string table, string[] columns, string[] values)
        {
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = values[i].Replace("'", "''");
            }

            string query = string.Format("INSERT INTO {0} ([{1}]) VALUES ('{2}')", table, string.Join("],[", columns), string.Join("', '", values));
            return NonQuery(query);
        }

        /// <summary>
        /// Key is a raw WHERE condition. An empty key updates every row, and a null key still takes
        /// the WHERE branch. Values needs at least as many entries as columns, or indexing throws
        /// before any SQL is sent; the caller's array is not changed here.
        /// </summary>
        public override bool Save(string table, string[] columns, string[] values, string key)
        {
            string[] valuesDescription = new string[columns.Length];
            for (int i = 0; i < columns.Length; i++)
            {
                valuesDescription[i] = string.Format("[{0}] = '{1}'", columns[i], values[i].Replace("'", "''"));
            }

            string query;
            if (key == string.Empty)
            {
                query = string.Format("UPDATE {0} SET {1}", table, string.Join(", ", valuesDescription));
            }
            else
            {
                query = string.Format("UPDATE {0} SET {1} WHERE {2}", table, string.Join(", ", valuesDescription), key);
            }

            return NonQuery(query);
        }

        public override bool Delete(string table)
        {
            // With no condition, this removes every row of the table.
            string query = "DELETE FROM " + table;
            return NonQuery(query);
        }

        public override bool Delete(string table, string condition)
        {
            // The condition is inserted verbatim after WHERE.
            string query = "DELETE FROM " + table + " WHERE " + condition;
            return NonQuery(query);
        }

        public override NSIDB Previous(string table, string id)
        {
            // Uses DefaultKey from the base as the ordering column.
            return Previous(table, DefaultKey, id);
        }

        /// <summary>
        /// Finds the row with the largest idField below idValue, comparing against a quoted literal
        /// so the column type decides the order. When nothing is below and there was no error, it
        /// wraps to the last row. Example: ids 1,2,3 and idValue 1 give no row at first, then 3.
        /// The caller reads the returned instance and then closes it with CloseReader.
        /// </summary>
        public override NSIDB Previous(string table, string idField, string idValue)
        {
            string query = string.Format("SELECT * FROM {0} WHERE {1} < '{2}' ORDER BY {1} DESC LIMIT 1", table, idField, EscapeLiteral(idValue));
            NSPostgresSQL newDb = new NSPostgresSQL(m_dbSettings);
            newDb.Query(query);
            if (!newDb.HasRows && !newDb.HasErrors)
            {
                // The retry replaces m_cnn and m_dr, so the first reader and its connection are
                // closed first.
                newDb.CloseReader();
                query = string.Format("SELECT * FROM {0} ORDER BY {1} DESC LIMIT 1", table, idField);
                newDb.Query(query);
            }

            return newDb;
        }

        /// <summary>
        /// Same walk, kept within rows where constantKey equals constantValue; the wrap goes to the
        /// last row of that group.
        /// </summary>
        public override NSIDB Previous(string table, string idField, string idValue, string constantKey, string constantValue)
        {
            string query = string.Format("SELECT * FROM {0} WHERE {1} < '{2}' AND {3} = '{4}' ORDER BY {1} DESC LIMIT 1", table, idField, EscapeLiteral(idValue), constantKey, EscapeLiteral(constantValue));
            NSPostgresSQL newDb = new NSPostgresSQL(m_dbSettings);
            newDb.Query(query);
            if (!newDb.HasRows && !newDb.HasErrors)
            {
                newDb.CloseReader();
                query = string.Format("SELECT * FROM {0} WHERE {1} = '{2}' ORDER BY {3} DESC LIMIT 1", table, constantKey, EscapeLiteral(constantValue), idField);
                newDb.Query(query);
            }

            return newDb;
        }

        /// <summary>
        /// Like Previous, with an extra filter on the Tipo column for both the step and the wrap.
        /// </summary>
        public override NSIDB PreviousReport(string table, string idField, string idValue, string idType)
        {
            string query = string.Format("SELECT * FROM {0} WHERE {1} < '{2}' AND Tipo = '{3}' ORDER BY {1} DESC LIMIT 1", table, idField, EscapeLiteral(idValue), EscapeLiteral(idType));
            NSPostgresSQL newDb = new NSPostgresSQL(m_dbSettings);
            newDb.Query(query);
            if (!newDb.HasRows && !newDb.HasErrors)
            {
                newDb.CloseReader();
                query = string.Format("SELECT * FROM {0} WHERE Tipo = '{1}' ORDER BY {2} DESC LIMIT 1", table, EscapeLiteral(idType), idField);
                newDb.Query(query);
            }

            return newDb;
        }

        public override NSIDB Next(string table, string id)
        {
            return Next(table, DefaultKey, id);
        }

        /// <summary>
        /// Mirror of Previous: the smallest idField above idValue, wrapping to the first row.
        /// Example: ids 1,2,3 and idValue 3 give 1.
        /// </summary>
        public override NSIDB Next(string table, string idField, string idValue)
        {
            string query = string.Format("SELECT * FROM {0} WHERE {1} >'{2}' ORDER BY {1} ASC LIMIT 1", table, idField, EscapeLiteral(idValue));
            NSPostgresSQL newDb = new NSPostgresSQL(m_dbSettings);
            newDb.Query(query);
            if (!newDb.HasRows && !newDb.HasErrors)
            {
                newDb.CloseReader();
                query = string.Format("SELECT * FROM {0} ORDER BY {1} ASC LIMIT 1", table, idField);
                newDb.Query(query);
            }

            return newDb;
        }

        /// <summary>
        /// Steps forward within the constantKey group, wrapping to that group's first row.
        /// </summary>
        public override NSIDB Next(string table, string idField, string idValue, string constantKey, string constantValue)
        {
            string query = string.Format("SELECT * FROM {0} WHERE {1} > '{2}' AND {3} = '{4}' ORDER BY {1} ASC LIMIT 1", table, idField, EscapeLiteral(idValue), constantKey, EscapeLiteral(constantValue));
            NSPostgresSQL newDb = new NSPostgresSQL(m_dbSettings);
            newDb.Query(query);
            if (!newDb.HasRows && !newDb.HasErrors)
            {
                newDb.CloseReader();
                query = string.Format("SELECT * FROM {0} WHERE {1} = '{2}' ORDER BY {3} ASC LIMIT 1", table, constantKey, EscapeLiteral(constantValue), idField);
                newDb.Query(query);
            }

            return newDb;
        }
        /// <summary>
        /// Steps forward among rows of the given Tipo, wrapping to the first row of that Tipo.
        /// </summary>
        public override NSIDB NextReport(string table, string idField, string idValue, string idType)
        {
            string query = string.Format("SELECT * FROM {0} WHERE {1} > '{2}' AND Tipo = '{3}' ORDER BY {1} ASC LIMIT 1", table, idField, EscapeLiteral(idValue), EscapeLiteral(idType));
            NSPostgresSQL newDb = new NSPostgresSQL(m_dbSettings);
            newDb.Query(query);
            if (!newDb.HasRows && !newDb.HasErrors)
            {
                newDb.CloseReader();
                query = string.Format("SELECT * FROM {0} WHERE Tipo = '{1}' ORDER BY {2} ASC LIMIT 1", table, EscapeLiteral(idType), idField);
                newDb.Query(query);
            }

            return newDb;
        }

        /// <summary>
        /// The photo is bound as the last value, so fields must name the image column last and have
        /// one more entry than data. Only PostgresException is caught, and it sets just
        /// Err.Description; a null photo throws at photo.Length.
        /// </summary>
        public override bool SaveNewFaceToBD(string table, string[] fields, string[] data, byte[] photo)
        {
            
            using (NpgsqlConnection conn = new NpgsqlConnection(connectionString))
            {
                table = table.Replace("[c]", m_companyId);
                try
                {
                    conn.Open();
                    // Example: fields {id,img} and data {7} give INSERT INTO t ([id],[img]) VALUES
                    // ('7',@image), and ParseQuery turns that into INSERT INTO t (id,img) VALUES
                    // ('7',@image).
                    string query = string.Format("INSERT INTO {0} ([{1}]) VALUES ('{2}',@image)", table, string.Join("],[", fields), string.Join("','", data.Select(d => EscapeLiteral(d)).ToArray()));
                    // ParseQuery rewrites the string and also returns it, so it can be passed
                    // straight to the command.
                    using (NpgsqlCommand cmd = new NpgsqlCommand(ParseQuery(ref query), conn))
                    {
                        cmd.Parameters.Add("@image", NpgsqlDbType.Bytea, photo.Length);
                        cmd.Parameters["@image"].Value = photo;
                        cmd.ExecuteNonQuery();
                    }

                    return true;
                }
                catch (PostgresException ex)
                {
                    Err.Description = ex.Message;
                }
            }

            return false;
        }

        /// <summary>
        /// The condition is appended as given, so it must contain its own WHERE; an empty one
        /// updates every row. The bracketed field name is unwrapped by ParseQuery.
        /// </summary>
        public override bool ModifyFaceInDB(string table, string field, string condition, byte[] image)
        {
            
                using (NpgsqlConnection conn = new NpgsqlConnection(connectionString))
                {
                    table = table.Replace("[c]", m_companyId);
                    try
                    {
                        conn.Open();
                        string query = "UPDATE " + table + " SET [" + field + "] = @image " + condition;
                        NpgsqlCommand command =
                                new NpgsqlCommand(
                                    ParseQuery(ref query),
                                    conn);
                        command.Parameters.Add("@image", NpgsqlDbType.Bytea, image.Length);
                        command.Parameters["@image"].Value = image;
                        command.ExecuteNonQuery();
                        command.Dispose();
                        return true;
                    }
                    catch (PostgresException ex)
                    {
                        Err.Description = ex.Message;
                        return false;
                    }
                }
        }

        /// <summary>
        /// Saves the image as JPEG into memory and stores the bytes. There is no ParseQuery call
        /// here, so table and field must already be plain PostgreSQL names apart from [c], and
        /// condition must include WHERE.
        /// </summary>
        public override bool PictureBoxToBD(System.Drawing.Image image, string table, string field, string condition)
        {
            
            using (NpgsqlConnection conn = new NpgsqlConnection(connectionString))
            {
                table = table.Replace("[c]", m_companyId);
                try
                {
                    conn.Open();
                    using (NpgsqlCommand cmd = new NpgsqlCommand("UPDATE " + table + " SET " + field + "=@image " + condition, conn))
                    {
                        MemoryStream ms = new MemoryStream();
                        image.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                        byte[] imagenb = new byte[ms.Length];
                        ms.Position = 0;
                        // Copies the encoded stream into an array whose size is the stream length.
                        ms.Read(imagenb, 0, (int)ms.Length);

                        cmd.Parameters.Add("@image", NpgsqlDbType.Bytea, (int)ms.Length);
                        cmd.Parameters["@image"].Value = imagenb;
                        cmd.ExecuteNonQuery();
                    }

                    return true;
                }
                catch (PostgresException ex)
                {
                    Err.Description = ex.Message;
                }
            }

            return false;
        }

        /// <summary>
        /// Query leaves m_cnn and m_dr open for the caller, so this call must follow reading them.
        /// </summary>
        public override void CloseReader()
        {
            CloseConnection(false);
            base.CloseReader();
        }

        /// <summary>
        /// Without a transaction, the connection stays open after the command is disposed;
        /// CommandBehavior.CloseConnection closes it when the reader closes. With a transaction,
        /// the reader runs on the shared connection and must be closed before the next command
        /// there. A successful call clears HasErrors, but Err is only ever written on failure.
        /// </summary>
        public override void Query(string query, bool useTransaction)
        {
            try
            {
                ParseQuery(ref query); 
                if (!useTransaction)
                {
                    m_cnn = new NpgsqlConnection(connectionString);
                    using (NpgsqlCommand queryCmd = new NpgsqlCommand(query, (NpgsqlConnection)m_cnn))
                    {
                        m_cnn.Open();
                        m_dr = queryCmd.ExecuteReader(CommandBehavior.CloseConnection);
                    }
                }
                else
                {
                    // When no transaction is open yet, a connection and a transaction are started
                    // here and reused by later transactional calls on this instance.
                    if (!IsTransactionOpen())
                    {
                        m_transactionCnn = new NpgsqlConnection(connectionString);
                        m_transactionCnn.Open();
                        m_transaction = m_transactionCnn.BeginTransaction(m_transactionIsolationLevel);
                    }

                    NpgsqlCommand queryCmd = new NpgsqlCommand(query, (NpgsqlConnection)m_transactionCnn, (NpgsqlTransaction)m_transaction);
                    m_dr = queryCmd.ExecuteReader();
                }

                HasErrors = false;
            }
            catch (PostgresException ex)
            {
                Err.Code = ex.ErrorCode.ToString();
                Err.Description = string.Format("Query: {2}{0}\r\nPostgreSQL error: {2}{1}", query, ex.Message, '\r');
                HasErrors = true;
            }
            catch (InvalidOperationException ex)
            {
                Err.Code = "-1";
                Err.Description = string.Format("Query: {2}{0}\r\nPostgreSQL error: {2}{1}", query, ex.Message, '\r');
                HasErrors = true;
            }
        }

        /// <summary>
        /// Same INSERT as Save, run in the shared transaction; [c] is replaced here as well as in
        /// ParseQuery, and the caller's values array is changed.
        /// </summary>
        public override bool TransactionSave(string table, string[] columns, string[] values)
        {
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = values[i].Replace("'", "''");
            }

            string query = string.Format("INSERT INTO {0} ([{1}]) VALUES ('{2}')", table.Replace("[c]", m_companyId), string.Join("],[", columns), string.Join("', '", values));
            return TransactionalNonQuery(query);
        }

        /// <summary>
        /// Transactional form of the keyed Save: an empty key updates every row, and the caller's
        /// values stay unchanged.
        /// </summary>
        public override bool TransactionSave(string table, string[] columns, string[] values, string key)
        {
            string[] valuesDescription = new string[columns.Length];
            for (int i = 0; i < columns.Length; i++)
            {
                valuesDescription[i] = string.Format("[{0}] = '{1}'", columns[i], values[i].Replace("'", "''"));
            }

            string query;
            if (key == string.Empty)
            {
                query = string.Format("UPDATE {0} SET {1}", table.Replace("[c]", m_companyId), string.Join(", ", valuesDescription));
            }
            else
            {
                query = string.Format("UPDATE {0} SET {1} WHERE {2}", table.Replace("[c]", m_companyId), string.Join(", ", valuesDescription), key);
            }

            return TransactionalNonQuery(query);
        }

        /// <summary>
        /// Returns !HasErrors. A failure does not roll back here, and PostgreSQL rejects further
        /// commands in an aborted transaction until it is rolled back.
        /// </summary>
        public override bool TransactionalNonQuery(string query)
        {
            try
            {
                ParseQuery(ref query);
                if (!IsTransactionOpen())
                {
                    m_transactionCnn = new NpgsqlConnection(connectionString);
                    m_transactionCnn.Open();
                    m_transaction = m_transactionCnn.BeginTransaction(m_transactionIsolationLevel);
                }

                using (NpgsqlCommand command = new NpgsqlCommand(query, (NpgsqlConnection)m_transactionCnn))
                {
                    // Binds the command to the open transaction so its changes are committed or
                    // discarded along with the others.
                    command.Transaction = (NpgsqlTransaction)m_transaction;
                    command.ExecuteNonQuery();
                    HasErrors = false;
                }
            }
            catch (PostgresException ex)
            {
                Err.Code = ex.ErrorCode.ToString();
                Err.Description = string.Format("Query: {2}{0}\r\nPostgreSQL error: {2}{1}", query, ex.Message, '\r');
                HasErrors = true;
            }
            catch (InvalidOperationException ex)
            {
                Err.Code = "-1";
                Err.Description = string.Format("Query: {2}{0}\r\nPostgreSQL error: {2}{1}", query, ex.Message, '\r');
                HasErrors = true;
            }

            return !HasErrors;
        }

        /// <summary>
        /// Same result rules as Scalar (-1 on error, 0 for DBNull), but run inside the shared
        /// transaction; this method does not change HasErrors.
        /// </summary>
        public override long TransactionScalar(string query)
        {
            long res = -1;
            try
            {
                ParseQuery(ref query);
                if (!IsTransactionOpen())
                {
                    m_transactionCnn = new NpgsqlConnection(connectionString);
                    m_transactionCnn.Open();
                    m_transaction = m_transactionCnn.BeginTransaction(m_transactionIsolationLevel);
                }

                object resObj;
                using (NpgsqlCommand scalarCmd = new NpgsqlCommand(query, (NpgsqlConnection)m_transactionCnn, (NpgsqlTransaction)m_transaction))
                {
                    resObj = scalarCmd.ExecuteScalar();
                }
                
                if (resObj == DBNull.Value)
                {
                    res = 0;
                }
                else
                {
                    res = Convert.ToInt64(resObj);
                }
            }
            catch (PostgresException ex)
            {
                Err.Code = ex.ErrorCode.ToString();
                Err.Description = string.Format("Query: {2}{0}\r\nSql Server Error: {2}{1}", query, ex.Message, '\r');
            }
            catch (InvalidOperationException ex)
            {
                Err.Code = "-1";
                Err.Description = query + "\r" + ex.Message;
            }

            return res;
        }

        /// <summary>
        /// Opens the transaction if needed before the image is encoded. Exceptions from image.Save
        /// or the connection are not caught; only a PostgresException from execution turns into
        /// false.
        /// </summary>
        public override bool TransactionalPictureBoxToBD(Image image, string table, string field, string condition)
        {
            if (!IsTransactionOpen())
            {
                m_transactionCnn = new NpgsqlConnection(connectionString);
                m_transactionCnn.Open();
                m_transaction = m_transactionCnn.BeginTransaction(m_transactionIsolationLevel);
            }

            NpgsqlCommand command = new NpgsqlCommand("UPDATE " + table.Replace("[c]", m_companyId) + " SET " + field + "=@image " + condition,
                        (NpgsqlConnection)m_transactionCnn, (NpgsqlTransaction)m_transaction);

            MemoryStream ms = new MemoryStream();
            image.Save(ms, ImageFormat.Jpeg);
            byte[] imagenb = new byte[ms.Length];
            ms.Position = 0;
            ms.Read(imagenb, 0, (int)ms.Length);

            command.Parameters.Add("@image", NpgsqlDbType.Bytea, (int)ms.Length);
            command.Parameters["@image"].Value = imagenb;

            try
            {
                command.ExecuteNonQuery();
                command.Dispose();
                return true;
            }
            catch (PostgresException ex)
            {
                Err.Description = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// The setter casts to NpgsqlConnection, so a connection from another provider throws
        /// InvalidCastException.
        /// </summary>
        public override IDbConnection TransactionalConnection 
        { 
            get
            {
                return m_transactionCnn;
            }
            set
            {
                m_transactionCnn = (NpgsqlConnection)value;
            }
        }

        /// <summary>
        /// Valid only while a reader from Query is open.
        /// </summary>
        public override string GetFieldName(int i)
        {
            return m_dr.GetName(i);
        }

        public override int FieldCount
        {
            get
            {
                // With no reader, for example after a failed Query, this reports zero columns.
                if (m_dr != null)
                {
                    return m_dr.FieldCount;
                }

                return 0;
            }
        }

        public override bool HasRows
        {
            get
            {
                // Without a reader this is false; the navigation methods combine it with HasErrors
                // to decide whether to wrap.
                if (m_dr != null)
                {
                    return m_dr.HasRows;
                }

                return false;
            }
        }

        /// <summary>
        /// The name is lowercased to match how PostgreSQL stores unquoted identifiers. The count
        /// runs in the current schema within the transaction, and a -1 error result reads as false.
        /// </summary>
        public override bool TransactionTableExists(string tableName)
        {
            return TransactionScalar("SELECT count(*) FROM information_schema.tables WHERE table_schema = current_schema() AND table_name = '" + EscapeLiteral(tableName.ToLower()) + "'") > 0;
        }

        public override bool DatabaseExists(string name)
        {
            // Looks the name up in pg_database, lowercased. The -1 error result from Scalar gives
            // false.
            return Scalar("SELECT COUNT(*) FROM pg_database WHERE (datname = '" + EscapeLiteral(name.ToLower()) + "')") > 0;
        }

        /// <summary>
        /// Runs SELECT * in the transaction only to read the column names, compares them without
        /// case, and stops at the first match. The reader is closed on every path so the
        /// transaction connection can run further commands.
        /// </summary>
        public override FieldExist TransactionFieldExist(string table, string field)
        {
            FieldExist result = FieldExist.NotExist;
            Query("SELECT * FROM " + table, true);
            if (HasErrors)
            {
                CloseReader();
                return FieldExist.Error;
            }

            for (int i = 0; result != FieldExist.Exist && i < FieldCount; i++)
            {
                if (GetFieldName(i).ToUpper() == field.ToUpper())
                {
                    result = FieldExist.Exist;
                }
            }

            CloseReader();
            return result;
        }

        /// <summary>
        /// Fixed values, not read from the server; it always returns true.
        /// </summary>
        public override bool GetNumericSeparators(out string decimalSeparator, out string thousandSeparator)
        {
            decimalSeparator = ".";
            thousandSeparator = ",";
            return true;
        }

        /// <summary>
        /// Puts the company id in place of [c] and drops the remaining [name] brackets outside of
        /// string literals.
        /// </summary>
        string ParseQuery(ref string query)
        {
            // Split on quotes, the even parts are outside the literals (a doubled quote leaves an
            // empty part between).
            string[] parts = query.Replace("[c]", m_companyId).Split('\'');
            for (int i = 0; i < parts.Length; i += 2)
            {
                parts[i] = parts[i].Replace("[", "").Replace("]", "");
            }

            // Example: with company id 01, "SELECT [Name] FROM [c]Items WHERE x = '[a]'" becomes
            // "SELECT Name FROM 01Items WHERE x = '[a]'". The [c] swap runs before the split, so
            // it also applies inside literals.
            query = string.Join("'", parts);
            return query;
        }

        private static string EscapeLiteral(string value)
        {
            // Doubles single quotes. Null passes through, and string.Format renders it as empty
            // text.
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Builds "CALL name(:a,:b)" from the parameter keys in array order and binds each value by
        /// the same key; an empty array gives "CALL name()". There is no ParseQuery call, so [c] is
        /// not replaced. Every exception type is caught and gives false, with the procedure name in
        /// the description.
        /// </summary>
        public override bool ExecuteProcedure(string procedureName, KeyValuePair<string, object>[] parameters)
        {
            bool result = true;
            using (m_cnn = new NpgsqlConnection(connectionString))
            {
                try
                {
                    m_cnn.Open();
                    var paramNames = parameters.Select(x => ":" + x.Key);

                    using (NpgsqlCommand command = new NpgsqlCommand("CALL " + procedureName +"(" + string.Join(",", paramNames.ToArray()) + ")", (NpgsqlConnection)m_cnn))
                    {        
                        command.CommandType = System.Data.CommandType.Text;
                        foreach (KeyValuePair<string, object> parameter in parameters)
                        {
                            command.Parameters.AddWithValue(parameter.Key, parameter.Value);
                        }
                        command.ExecuteReader();
                    }
                    
                }
                catch (PostgresException ex)
                {
                    Err.Code = ex.ErrorCode.ToString();
                    Err.Description = string.Format("Query: {2}{0}\r\nPostgreSQL error: {2}{1}", procedureName, ex.Message, '\r');
                    result = false;
                }
                catch (InvalidOperationException ex)
                {
                    Err.Code = "-1";
                    Err.Description = string.Format("Query: {2}{0}\r\nPostgreSQL error: {2}{1}", procedureName, ex.Message, '\r');
                    result = false;
                }
                catch (Exception ex)
                {
                    Err.Code = "-1";
                    Err.Description = string.Format("Query: {2}{0}\r\nPostgreSQL error: {2}{1}", procedureName, ex.Message, '\r');
                    result = false;
                }
            }

            return result;
        }

        /// <summary>
        /// Setting it only affects connections opened afterwards; an open transaction keeps its
        /// connection.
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
