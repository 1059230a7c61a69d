/*
 * Connects the shared NSIDB data-access API to Oracle through System.Data.OracleClient. It builds
 * a connection string from the settings, then runs SQL text put together with string formatting,
 * doubling single quotes in values. Auto-commit calls open m_cnn when needed and call
 * CloseConnection after each statement. Transactional calls share m_transactionCnn and
 * m_transaction, which the first such call starts at ReadCommitted. Reads leave an open reader in
 * m_dr for HasRows, FieldCount and GetFieldName. The navigation methods return a new instance that
 * holds that reader. Oracle and invalid-operation failures are written to Err and reported as
 * false or -1 instead of being thrown.
 */
using System;
using System.Data;
using System.Data.OracleClient;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;

namespace BD
{
    /// <summary>
    /// Oracle implementation of NSIDB. The text-SQL runners (NonQuery, Scalar, Query,
    /// TransactionalNonQuery and TransactionScalar) pass their SQL through ParseQuery first, so the
    /// placeholders are resolved before Oracle sees them.
    /// </summary>
    public class NSOracle : NSIDB
    {
        /// <summary>
        /// Connection string used by every connection this instance opens. It stays empty until the
        /// constructor, an ObtainConnectionString overload or the ConnectionString setter assigns
        /// it.
        /// </summary>
        private string connectionString = string.Empty;

        /// <summary>
        /// Keeps the settings so that the navigation methods can build sibling instances with the
        /// same connection. It then builds the connection string through the five-argument
        /// overload, which turns the authentication enum into an int and back.
        /// </summary>
        public NSOracle(DbSettings settings)
        {
            this.m_dbSettings = settings;
            m_companyId = settings.CompanyId;
            ObtainConnectionString(settings.User, settings.Password, settings.Database, (int) settings.DbAuthentificationSystem, settings.ServerAddress);
            CurrentServer = ServerType.Oracle;
        }

        /// <summary>
        /// On Oracle a database is a user (schema) of the instance
        /// </summary>
        public override bool CreateDatabase(string databaseName)
        {
            // The new user's password is the same as the user name, so CreateDatabase("shop") runs
            // CREATE USER shop IDENTIFIED BY shop. The name is placed into the statement without
            // quoting.
            return NonQuery("CREATE USER " + databaseName + " IDENTIFIED BY " + databaseName);
        }

        public override bool DatabaseExists(string name)
        {
            // The name is upper-cased because Oracle stores unquoted user names in upper case in
            // ALL_USERS. Scalar returns -1 on failure, so an error reads as "does not exist".
            return Scalar("SELECT COUNT(*) FROM ALL_USERS WHERE USERNAME = '" + QuoteLiteral(name.ToUpper()) + "'") > 0;
        }

        /// <summary>
        /// Reads the address and authentication mode from DatabaseSettings instead of from
        /// parameters. Unlike the five-argument overload, it leaves out PORT when the address has
        /// no comma.
        /// </summary>
        public void ObtainConnectionString(string user, string password, string database)
        {
            var adressList = DatabaseSettings.ServerAddress;
            var auth = DatabaseSettings.DbAuthentificationSystem;
            // Trusted and TNS modes pass the address straight through as Data Source, for example
            // a TNS alias, and the database name is ignored.
            if (auth == AuthentificationSystem.TrustedConnection || auth == AuthentificationSystem.TNS)
            {
                connectionString = string.Format("Data Source={0};User ID={1};Password={2};Min Pool Size=10;Connection Lifetime=120",
                                                 adressList, user, password);
            }
            else
            {
                // Expects "host,port". For example, "db01,1522" gives HOST = db01 and PORT = 1522.
                // Any other number of parts keeps only the first element as HOST.
                var address = adressList.Split(',');
                if(address.Length == 2)
                    connectionString =
                        String.Format("SERVER = (DESCRIPTION = (ADDRESS_LIST = (ADDRESS = (PROTOCOL = TCP)(HOST = {0})(PORT = {1})))(CONNECT_DATA =(SERVICE_NAME = {2})));" +
                        "User ID={3};Password={4};Min Pool Size=10;Connection Lifetime=120", address[0], address[1], database, user, password);
                else
                    connectionString =
                        String.Format("SERVER = (DESCRIPTION = (ADDRESS_LIST = (ADDRESS = (PROTOCOL = TCP)(HOST = {0})))(CONNECT_DATA =(SERVICE_NAME = {1})));" +
                        "User ID={2};Password={3};Min Pool Size=10;Connection Lifetime=120", address[0], database, user, password);
            }
        }

        /// <summary>
        /// Stores the result in the connectionString field, so later connections use it. The int is
        /// cast back to AuthentificationSystem before the branch.
        /// </summary>
        public void ObtainConnectionString(string user, string password, string database, int authentification, string address)
        {
            var auth = (AuthentificationSystem)authentification;
            if (auth == AuthentificationSystem.TrustedConnection || auth == AuthentificationSystem.TNS)
            {
                connectionString = string.Format("Data Source={0};User ID={1};Password={2};Min Pool Size=10;Connection Lifetime=120",
                                                 address, user, password);
            }
            else
            {
                // When the address is "host,port" the given port is used. In every other case the
                // port falls back to 1521, so "db01" becomes HOST = db01 and PORT = 1521.
                var urlAddress = address.Split(',');
                if (urlAddress.Length == 2)
                {
                    connectionString =
                        String.Format("SERVER = (DESCRIPTION = (ADDRESS_LIST = (ADDRESS = (PROTOCOL = TCP)(HOST = {0})(PORT = {1})))(CONNECT_DATA =(SERVICE_NAME = {2})));" +
                                      "User ID={3};Password={4};Min Pool Size=10;Connection Lifetime=120", urlAddress[0], urlAddress[1], database, user,
                                      password);
                }
                else
                {
                    connectionString =
                        String.Format("SERVER = (DESCRIPTION = (ADDRESS_LIST = (ADDRESS = (PROTOCOL = TCP)(HOST = {0})(PORT = {1})))(CONNECT_DATA =(SERVICE_NAME = {2})));" +
                                      "User ID={3};Password={4};Min Pool Size=10;Connection Lifetime=120", urlAddress[0], "1521", database, user,
                                      password);
                }
            }
        }

        /// <summary>
        /// Builds a connection string in the same way but only returns it. The local variable hides
        /// the field, so this instance's connection is left unchanged.
        /// </summary>
        public string ReturnConnectionString(string user, string password, string database, int authentificationType, string serverAddress)
        {
            var connectionString = String.Empty;
            // Tests the raw int instead of the enum, so any nonzero authentication type chooses
            // the Data Source form.
            if (authentificationType != 0)
            {
                connectionString = string.Format("Data Source={0};User ID={1};Password={2};Min Pool Size=10;Connection Lifetime=120",
                                                 serverAddress, user, password);
            }
            else
            {
                var adressList = serverAddress.Split(',');
                if (adressList.Length == 2)
                    connectionString =
                        String.Format("SERVER = (DESCRIPTION = (ADDRESS_LIST = (ADDRESS = (PROTOCOL = TCP)(HOST = {0})(PORT = {1})))(CONNECT_DATA =(SERVICE_NAME = {2})));" +
                        "User ID={3};Password={4};Min Pool Size=10;Connection Lifetime=120", adressList[0], adressList[1], database, user, password);
                else
                    connectionString =
                        String.Format("SERVER = (DESCRIPTION = (ADDRESS_LIST = (ADDRESS = (PROTOCOL = TCP)(HOST = {0})(PORT = {1})))(CONNECT_DATA =(SERVICE_NAME = {2})));" +
                        "User ID={3};Password={4};Min Pool Size=10;Connection Lifetime=120", adressList[0], "1521", database, user, password);
            }
            return connectionString;
        }

        /// <summary>
        /// Runs one statement outside any transaction and returns true on success. On an
        /// OracleException or InvalidOperationException it returns false, with the code and text in
        /// Err. Other exception types pass through to the caller.
        /// </summary>
        public override bool NonQuery(string Query)
        {
            try
            {
                // ParseQuery works on the query by reference, so Err.Description below shows the
                // query after the placeholders were replaced. Select mode is off, so =''' is not
                // rewritten here.
                ParseQuery(ref Query, false);
                if (!IsOpen())
                {
                    m_cnn = new OracleConnection(connectionString);
                    m_cnn.Open();
                }
                using (var cmd = new OracleCommand(Query, (OracleConnection)m_cnn))
                {
                    cmd.ExecuteNonQuery();
                    cmd.Dispose();
                    // The connection is closed after every statement, whether it was reused or
                    // opened here.
                    CloseConnection(true);
                    return true;
                }
            }
            catch (OracleException ex)
            {
                CloseConnection(true);
                Err.Code = ex.ErrorCode.ToString();
                Err.Description = string.Format("Query: {2}{0} Oracle Error: {2}{1}", Query, ex.Message, '\r');
            }
            catch (InvalidOperationException ex)
            {
                CloseConnection(true);
                Err.Code = "-1";
                Err.Description = string.Format("Query: {2}{0} Oracle Error: {2}{1}", Query, ex.Message, '\r');
            }
            return false;
        }

        /// <summary>
        /// Opens and closes a fresh connection only to prove that the connection string works. The
        /// result is false with Err filled in when it does not.
        /// </summary>
        public override bool TestConnection()
        {
            try
            {
                using (m_cnn = new OracleConnection(connectionString))
                {
                    m_cnn.Open();
                    m_cnn.Close();
                    m_cnn.Dispose();
                }
                return true;
            }
            catch (OracleException ex)
            {
                Err.Code = ex.ErrorCode.ToString();
                // Oracle error code "42000" is reported to callers as "1".
                if (Err.Code == "42000")
                    Err.Code = "1";
                Err.Description = ex.Message;
            }
            catch (Exception ex)
            {
                Err.Code = "-1";
                // Replaces the Password value, up to the next semicolon and matched without regard
                // to case, with asterisks before the connection string goes into the error text.
                var safeConnectionString = Regex.Replace(connectionString ?? string.Empty, "Password=[^;]*", "Password=*****", RegexOptions.IgnoreCase);
                Err.Description = string.Format("ConnectionString = {0} {2} {1}", safeConnectionString, ex.Message, '\r');
            }
            return false;
        }

        /// <summary>
        /// Returns the first column of the first row as a long. It returns -1 when the query fails
        /// and 0 for a database NULL. When there is no row, ExecuteScalar gives null and
        /// Convert.ToInt64 turns that into 0.
        /// </summary>
        public override long Scalar(string Query)
        {
            long resultValue = -1;
            try
            {
                ParseQuery(ref Query, false);
                if (!IsOpen())
                {
                    m_cnn = new OracleConnection(connectionString);
                    m_cnn.Open();
                }
                using (var cmd = new OracleCommand(Query, (OracleConnection) m_cnn))
                {
                    object res = cmd.ExecuteScalar();
                    if (res == DBNull.Value)
                        resultValue = 0;
                    else
                        resultValue = Convert.ToInt64(res);
                    cmd.Dispose();
                }
            }
            catch (OracleException ex)
            {
                Err.Code = ex.ErrorCode.ToString();
                Err.Description = string.Format("Query: {2}{0} Oracle Error: {2}{1}", Query, ex.Message, '\r');
            }
            catch (InvalidOperationException ex)
            {
                Err.Code = "-1";
                Err.Description = string.Format("Query: {2}{0} Oracle Error: {2}{1}", Query, ex.Message, '\r');
            }
            // Sits outside the try, so the connection is closed after both success and a handled
            // failure.
            CloseConnection(true);
            return resultValue;
        }

        /// <summary>
        /// Inserts one row and writes every value as a quoted string literal. For example, columns
        /// {A,B} and values {x, O'Neil} become INSERT INTO T (A,B) VALUES ('x', 'O''Neil').
        /// </summary>
        public override bool Save(string table, string[] columns, string[] values)
        {
            string Query;
            for (int i = 0; i < values.Length; i++)
                values[i] = values[i].Replace("'", "''");
            Query = string.Format("INSERT INTO {0} ({1}) VALUES ('{2}')", table, string.Join(",", columns), string.Join("', '", values));

            return NonQuery(Query);
        }

        /// <summary>
        /// Updates rows by pairing each column with the value at the same index. values must have
        /// at least as many entries as columns, and the caller's array is not changed here.
        /// </summary>
        public override bool Save(string table, string[] columns, string[] values, string key)
        {
            string Query;
            var replaceValues = new string[columns.Length];
            for (int i = 0; i < columns.Length; i++)
                replaceValues[i] = string.Format("{0} = '{1}'", columns[i], values[i].Replace("'", "''"));
            // An empty key leaves out WHERE, so every row of the table is updated.
            if (key == string.Empty)
                Query = string.Format("UPDATE {0} SET {1}", table, string.Join(", ", replaceValues));
            else
                Query = string.Format("UPDATE {0} SET {1} WHERE {2}", table, string.Join(", ", replaceValues), key.Replace("=''", " is null").Replace("= ''", " is null"));

            return NonQuery(Query);
        }

        public override bool Delete(string table)
        {
            // Deletes every row in the table.
            string Query = "DELETE FROM " + table;
            return NonQuery(Query);
        }

        public override bool Delete(string table, string condition)
        {
            // The condition is added as given after WHERE, with no quoting.
            string Query = "DELETE FROM " + table + " WHERE " + condition;
            return NonQuery(Query);
        }

        public override NSIDB Previous(string table, string id)
        {
            // Uses the base class's DefaultKey as the ordering column.
            return Previous(table, DefaultKey, id);
        }

        /// <summary>
        /// Finds the row whose idField sorts just below idValue. The sort happens in the inner
        /// query, because ROWNUM is assigned before an ORDER BY in the same query block. Values are
        /// compared as string literals.
        /// </summary>
        public override NSIDB Previous(string table, string idField, string idValue)
        {
            string Query = string.Format("SELECT * FROM (SELECT * FROM {0} WHERE {1} < '{2}' ORDER BY {1} DESC) WHERE ROWNUM = 1", table, idField, QuoteLiteral(idValue));
            // A separate instance runs the query so that its open reader does not replace this
            // instance's m_dr. The caller reads the result from the returned object.
            var nsOracle = new NSOracle(m_dbSettings);
            nsOracle.Query(Query);
            // Wraps around to the last row when nothing lies below. With ids '1', '2' and '4',
            // Previous('3') returns '2' and Previous('1') returns '4'. When the first query
            // failed, no wrap-around happens and the errors stay on the returned object.
            if (!nsOracle.HasRows && !nsOracle.HasErrors)
            {
                nsOracle.CloseReader();
                Query = string.Format("SELECT * FROM (SELECT * FROM {0} ORDER BY {1} DESC) WHERE ROWNUM = 1", table, idField);
                nsOracle.Query(Query);
            }
            return nsOracle;
        }

        /// <summary>
        /// Same search, limited to rows where constantKey equals constantValue. Its wrap-around
        /// returns the highest idField within that same group.
        /// </summary>
        public override NSIDB Previous(string table, string idField, string idValue, string constantKey, string constantValue)
        {
            string Query = string.Format("SELECT * FROM (SELECT * FROM {0} WHERE {1} < '{2}' AND {3} = '{4}' ORDER BY {1} DESC) WHERE ROWNUM = 1 ", table,
                idField, QuoteLiteral(idValue), constantKey, QuoteLiteral(constantValue));
            var nsOracle = new NSOracle(m_dbSettings);
            nsOracle.Query(Query);
            if (!nsOracle.HasRows && !nsOracle.HasErrors)
            {
                nsOracle.CloseReader();
                Query = string.Format("SELECT * FROM (SELECT * FROM {0} WHERE {1} = '{2}' ORDER BY {3} DESC) WHERE ROWNUM = 1", table, constantKey,
                    QuoteLiteral(constantValue), idField);
                nsOracle.Query(Query);
            }
            return nsOracle;
        }

        /// <summary>
        /// Like the constant-key variant, except that the grouping column is always Tipo and its
        /// value is idType.
        /// </summary>
        public override NSIDB PreviousReport(string table, string idField, string idValue, string idType)
        {
            string Query = string.Format("SELECT * FROM (SELECT * FROM {0} WHERE {1} < '{2}' AND Tipo = '{3}' ORDER BY {1} DESC) WHERE ROWNUM = 1 ", table,
                idField, QuoteLiteral(idValue), QuoteLiteral(idType));
            var nsOracle = new NSOracle(m_dbSettings);
            nsOracle.Query(Query);
            if (!nsOracle.HasRows && !nsOracle.HasErrors)
            {
                nsOracle.CloseReader();
                Query = string.Format("SELECT * FROM (SELECT * FROM {0} WHERE Tipo = '{1}' ORDER BY {2} DESC) WHERE ROWNUM = 1", table, QuoteLiteral(idType), idField);
                nsOracle.Query(Query);
            }
            return nsOracle;
        }

        /// <summary>
        /// Uses DefaultKey as the ordering column.
        /// </summary>
        public override NSIDB Next(string table, string id)
        {
            return Next(table, DefaultKey, id);
        }


        /// <summary>
        /// Mirror of Previous. It returns the row that sorts just above idValue, and when there is
        /// none it wraps to the first row. With ids '1', '2' and '4', Next('4') returns '1'.
        /// </summary>
        public override NSIDB Next(string table, string idField, string idValue)
        {
            string Query = string.Format("SELECT * FROM (SELECT * FROM {0} WHERE {1} >'{2}' ORDER BY {1} ASC) WHERE ROWNUM = 1", table, idField, QuoteLiteral(idValue));
            var nsOracle = new NSOracle(m_dbSettings);
            nsOracle.Query(Query);
            if (!nsOracle.HasRows && !nsOracle.HasErrors)
            {
                nsOracle.CloseReader();
                Query = string.Format("SELECT * FROM (SELECT * FROM {0} ORDER BY {1} ASC) WHERE ROWNUM = 1", table, idField);
                nsOracle.Query(Query);
            }
            return nsOracle;
        }

        /// <summary>
        /// Next within the rows where constantKey equals constantValue. It wraps to the lowest
        /// idField in that group.
        /// </summary>
        public override NSIDB Next(string table, string idField, string idValue, string constantKey, string constantValue)
        {
            string Query = string.Format("SELECT * FROM (SELECT * FROM {0} WHERE {1} > '{2}' AND {3} = '{4}' ORDER BY {1} ASC) WHERE ROWNUM = 1", table,
                                         idField, QuoteLiteral(idValue), constantKey, QuoteLiteral(constantValue));
            var nsOracle = new NSOracle(m_dbSettings);
            nsOracle.Query(Query);
            if (!nsOracle.HasRows && !nsOracle.HasErrors)
            {
                nsOracle.CloseReader();
                Query = string.Format("SELECT * FROM (SELECT * FROM {0} WHERE {1} = '{2}' ORDER BY {3} ASC) WHERE ROWNUM = 1", table, constantKey,
                                      QuoteLiteral(constantValue), idField);
                nsOracle.Query(Query);
            }
            return nsOracle;
        }

        /// <summary>
        /// Next within the rows whose Tipo equals idType. It wraps to the lowest idField of that
        /// type.
        /// </summary>
        public override NSIDB NextReport(string table, string idField, string idValue, string idType)
        {
            string Query = string.Format("SELECT * FROM (SELECT * FROM {0} WHERE {1} > '{2}' AND Tipo = '{3}' ORDER BY {1} ASC) WHERE ROWNUM = 1", table,
                                         idField, QuoteLiteral(idValue), QuoteLiteral(idType));
            var nsOracle = new NSOracle(m_dbSettings);
            nsOracle.Query(Query);
            if (!nsOracle.HasRows && !nsOracle.HasErrors)
            {
                nsOracle.CloseReader();
                Query = string.Format("SELECT * FROM (SELECT * FROM {0} WHERE Tipo = '{1}' ORDER BY {2} ASC) WHERE ROWNUM = 1", table, QuoteLiteral(idType), idField);
                nsOracle.Query(Query);
            }
            return nsOracle;
        }

        /// <summary>
        /// Doubles single quotes so that a value can sit inside '...' in the SQL. A null value is
        /// returned as null.
        /// </summary>
        private static string QuoteLiteral(string value)
        {
            return value == null ? value : value.Replace("'", "''");
        }

#region Método FaceControl

        /// <summary>
        /// Inserts a row whose last field is bound as a BLOB to :1. fields therefore needs one more
        /// entry than data, and that last field receives the photo. The connection is opened before
        /// the try, so an open failure is thrown to the caller.
        /// </summary>
        public override bool SaveNewFaceToBD(string table, string[] fields, string[] data, byte[] photo)
        {
            if (!IsOpen())
            {
                m_cnn = new OracleConnection(connectionString);
                m_cnn.Open();
            }
            bool result;
            for (int i = 0; i < data.Length; i++)
                if (data[i] != null)
                    data[i] = data[i].Replace("'", "''");
            // The data values are joined as quoted literals, followed by the :1 placeholder. For
            // data {a,b} this gives VALUES ('a','b',:1).
            var cmd = new OracleCommand(String.Format("INSERT INTO {0} ({1}) VALUES ('{2}',:1)", table, string.Join(",", fields), string.Join("','", data)), (OracleConnection)m_cnn);
            OracleParameter p = cmd.Parameters.Add("1", OracleType.Blob);
            p.Direction = ParameterDirection.Input;
            p.Value = photo;
            try
            {
                cmd.ExecuteNonQuery();
                cmd.Dispose();
                result = true;
            }
            catch (OracleException ex)
            {
                Err.Description = ex.Message;
                result = false;
            }
            CloseConnection(true);
            return result;
        }

        /// <summary>
        /// condition is appended after the SET clause exactly as given, so it must include its own
        /// WHERE keyword, for example "WHERE Id = 5". Only Err.Description is set on failure.
        /// </summary>
        public override bool ModifyFaceInDB(string table, string field, string condition, byte[] image)
        {
            if (!IsOpen())
            {
                m_cnn = new OracleConnection(connectionString);
                m_cnn.Open();
            }
            bool result;
            var cmd = new OracleCommand("UPDATE " + table + " SET " + field + "=:Foto " + condition, (OracleConnection) m_cnn);
            cmd.Parameters.Add(":Foto", OracleType.Blob, image.Length);
            cmd.Parameters[":Foto"].Value = image;
            try
            {
                cmd.ExecuteNonQuery();
                cmd.Dispose();
                result = true;
            }
            catch (OracleException ex)
            {
                Err.Description = ex.Message;
                result = false;
            }
            CloseConnection(true);
            return result;
        }

#endregion

#region Método PictureBoxToBD

        /// <summary>
        /// Encodes the image as JPEG and writes the bytes into the BLOB column through the :Foto
        /// parameter. As in ModifyFaceInDB, condition must contain its own WHERE.
        /// </summary>
        public override bool PictureBoxToBD(Image image, string table, string field, string condition)
        {
            if (!IsOpen())
            {
                m_cnn = new OracleConnection(connectionString);
                m_cnn.Open();
            }
            bool result;
            var cmd = new OracleCommand("UPDATE " + table + " SET " + field + "=:Foto " + condition, (OracleConnection) m_cnn);
            MemoryStream mstr = new MemoryStream();
            image.Save(mstr, System.Drawing.Imaging.ImageFormat.Jpeg);
            byte[] arrImage = new byte[mstr.Length];
            // The stream position is at the end after Save, so it is reset to 0 before the bytes
            // are copied out.
            mstr.Position = 0;
            mstr.Read(arrImage, 0, (int) mstr.Length);
            cmd.Parameters.Add(":Foto", OracleType.Blob, (int) mstr.Length);
            cmd.Parameters[":Foto"].Value = arrImage;
            try
            {
                cmd.ExecuteNonQuery();
                cmd.Dispose();
                result = true;
            }
            catch (OracleException ex)
            {
                Err.Description = ex.Message;
                result = false;
            }
            CloseConnection(true);
            return result;
        }
#endregion

        /// <summary>
        /// Replaces every "[c]" with the company id and every "[Virtual]" with "Virtual". In select
        /// mode it also rewrites ='' and = '' as is null, because Oracle treats an empty string as
        /// NULL. The query is changed through ref, and the return value is the same string.
        /// </summary>
        private string ParseQuery(ref string query, bool select = false)
        {
            query = query.Replace("[c]", m_companyId);
            query = query.Replace("[Virtual]", "Virtual");
            
            if (select)
            {
                query = query.Replace("=''", " is null");
                query = query.Replace("= ''", " is null");
            }
            return query;
        }

        /// <summary>
        /// Runs a query and leaves its reader in m_dr. HasErrors is reset on success and set on a
        /// handled failure, and the navigation methods check it before they wrap around.
        /// </summary>
        public override void Query(string query, bool useTransaction)
        {
            try
            {
                ParseQuery(ref query, true);
                if (!useTransaction)
                {
                    // Each query without a transaction gets a new connection.
                    // CommandBehavior.CloseConnection makes closing the reader close that
                    // connection too.
                    m_cnn = new OracleConnection(connectionString);
                    var cmd = new OracleCommand(query, (OracleConnection)m_cnn);
                    m_cnn.Open();
                    m_dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);
                    cmd.Dispose();
                }
                else
                {
                    // Reuses the open transaction or starts one, so the reads see the
                    // transaction's own uncommitted changes.
                    if (!IsTransactionOpen())
                    {
                        m_transactionCnn = new OracleConnection(connectionString);
                        m_transactionCnn.Open();
                        m_transaction = m_transactionCnn.BeginTransaction(IsolationLevel.ReadCommitted);
                    }
                    using (var cmd = new OracleCommand(query, (OracleConnection)m_transactionCnn, (OracleTransaction)m_transaction))
                    {
                        m_dr = cmd.ExecuteReader();
                        cmd.Dispose();
                    }

                }
                
                HasErrors = false;
            }
            catch (OracleException ex)
            {
                Err.Code = ex.ErrorCode.ToString();
                Err.Description = string.Format("Query: {2}{0} Oracle Error: {2}{1}", query, ex.Message, '\r');
                HasErrors = true;
            }
            catch (InvalidOperationException ex)
            {
                Err.Code = "-1";
                Err.Description = string.Format("Query: {2}{0} Oracle Error: {2}{1}", query, ex.Message, '\r');
                HasErrors = true;
            }
        }

        /// <summary>
        /// Zero-based column name from the current reader. It needs a reader from a successful
        /// Query.
        /// </summary>
        public override string GetFieldName(int i)
        {
            return m_dr.GetName(i);
        }

        public override int FieldCount
        {
            get
            {
                return m_dr.FieldCount;
            }
        }

        /// <summary>
        /// Reports false instead of throwing when no reader exists, for example after Query failed.
        /// </summary>
        public override bool HasRows
        {
            get {
                return m_dr != null && m_dr.HasRows;
            }
        }

        /// <summary>
        /// Disposes the transaction object without committing or rolling back, then clears it so
        /// that the next transactional call begins a new one. m_transactionCnn is not touched here.
        /// </summary>
        public override void CloseTransaction()
        {
            if (m_transaction != null)
            {
                m_transaction.Dispose();
                m_transaction = null;
            }
        }

        /// <summary>
        /// Rolls back only when a transaction is open, then calls CloseConnection in either case.
        /// Failures are written to IDB.Err rather than this instance's Err.
        /// </summary>
        public override bool RollbackTransaction()
        {
            try
            {
                if (IsTransactionOpen())
                {
                    m_transaction.Rollback();
                }
                CloseConnection(true);
                return true;
            }
            catch (InvalidOperationException ex)
            {
                IDB.Err.Description = ex.Message;
                return false;
            }
            catch (ArgumentException ex)
            {
                IDB.Err.Description = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Transactional form of the insert overload of Save. It doubles quotes in the caller's
        /// array in place and runs through TransactionalNonQuery.
        /// </summary>
        public override bool TransactionSave(string table, string[] columns, string[] values)
        {
            string Query;
            for (int i = 0; i < values.Length; i++)
                values[i] = values[i].Replace("'", "''");
            Query = string.Format("INSERT INTO {0} ({1}) VALUES ('{2}')", table, string.Join(",", columns), string.Join("', '", values));

            return TransactionalNonQuery(Query);
        }

        /// <summary>
        /// Transactional form of the update overload of Save. The same rules apply: an empty key
        /// updates all rows, and ='' in the key becomes is null.
        /// </summary>
        public override bool TransactionSave(string table, string[] columns, string[] values, string key)
        {
            string Query;
            var replaceValues = new string[columns.Length];

            for (int i = 0; i < columns.Length; i++)
                replaceValues[i] = string.Format("{0} = '{1}'", columns[i], values[i].Replace("'", "''"));
            if (key == string.Empty)
                Query = string.Format("UPDATE {0} SET {1}", table, string.Join(", ", replaceValues));
            else
                Query = string.Format("UPDATE {0} SET {1} WHERE {2}", table, string.Join(", ", replaceValues), key.Replace("=''", " is null").Replace("= ''", " is null"));

            return TransactionalNonQuery(Query);
        }

        /// <summary>
        /// Deletes every row inside the current or a new transaction.
        /// </summary>
        public override bool TransactionDelete(string table)
        {
            string Query = "DELETE FROM " + table;
            return TransactionalNonQuery(Query);
        }

        public override bool TransactionDelete(string table, string condition)
        {
            string Query = "DELETE FROM " + table + " WHERE " + condition;
            return TransactionalNonQuery(Query);
        }

        /// <summary>
        /// Entry point that begins with zero retries.
        /// </summary>
        public override bool TransactionalNonQuery(string query)
        {
            return TransactionalNonQuery(query, 0);
        }
        /// <summary>
        /// Runs one statement inside the shared transaction, starting it first if needed. Nothing
        /// is committed here. The result mirrors HasErrors, so a success clears a previous error
        /// flag.
        /// </summary>
        private bool TransactionalNonQuery(string query, int retries)
        {
            try
            {
                ParseQuery(ref query, false);
                if (!IsTransactionOpen())
                {
                    m_transactionCnn = new OracleConnection(connectionString);
                    m_transactionCnn.Open();
                    m_transaction = m_transactionCnn.BeginTransaction(IsolationLevel.ReadCommitted);
                }
                using (var cmd = new OracleCommand(query, (OracleConnection)m_transactionCnn, (OracleTransaction)m_transaction))
                {
                    cmd.ExecuteNonQuery();
                    cmd.Dispose();
                    HasErrors = false;
                }
            }
            catch (OracleException ex)
            {
                if (ex.Code == 8177 && retries < 3) // "could not serialize access" exception message.  Retry query 3 times before failing.
                {
                    // retries goes 0→1→2→3, so the statement runs at most four times. The failure
                    // is reported once the fourth attempt fails.
                    return TransactionalNonQuery(query, retries += 1);
                }
                Err.Code = ex.Code.ToString();
                Err.Description = string.Format("Query: {2}{0}\r\nOracle Error: {2}{1}", query, ex.Message, '\r');
                HasErrors = true;
            }
            catch (InvalidOperationException ex)
            {
                Err.Code = "-1";
                Err.Description = string.Format("Query: {2}{0}\r\nOracle Error: {2}{1}", query, ex.Message, '\r');
                HasErrors = true;
            }
            return !HasErrors;
        }

        /// <summary>
        /// Scalar inside the shared transaction, with the same -1, 0 and conversion rules as
        /// Scalar. The connection is not closed, so the transaction stays usable for later calls.
        /// </summary>
        public override long TransactionScalar(string query)
        {
            long resultValue = -1;
            try
            {
                ParseQuery(ref query, false);
                if (!IsTransactionOpen())
                {
                    m_transactionCnn = new OracleConnection(connectionString);
                    m_transactionCnn.Open();
                    m_transaction = m_transactionCnn.BeginTransaction(IsolationLevel.ReadCommitted);
                }

                object res;
                using (var cmd = new OracleCommand(query, (OracleConnection) m_transactionCnn))
                {
                    // The transaction is attached through the property rather than the
                    // constructor. Oracle requires the command to carry the connection's pending
                    // transaction.
                    cmd.Transaction = (OracleTransaction) m_transaction;
                    res = cmd.ExecuteScalar();
                    cmd.Dispose();
                }

                if (res == DBNull.Value)
                    resultValue = 0;
                else
                    resultValue = Convert.ToInt64(res);
            }
            catch (OracleException ex)
            {
                Err.Code = ex.ErrorCode.ToString();
                Err.Description = string.Format("Query: {2}{0}\r\nSql Server Error: {2}{1}", query, ex.Message, '\r');
            }
            catch (InvalidOperationException ex)
            {
                Err.Code = "-1";
                Err.Description = query + '\r' + ex.Message;
            }
            return resultValue;
        }

#region Método TransactionalPictureBoxToBD

        /// <summary>
        /// Transactional version of PictureBoxToBD. It writes the JPEG bytes with the shared
        /// connection and transaction, and also sets only Err.Description on failure.
        /// </summary>
        public override bool TransactionalPictureBoxToBD(Image image, string table, string field, string condition)
        {
            if (!IsTransactionOpen())
            {
                m_transactionCnn = new OracleConnection(connectionString);
                m_transactionCnn.Open();
                m_transaction = m_transactionCnn.BeginTransaction(IsolationLevel.ReadCommitted);
            }
            bool result;
            var cmd = new OracleCommand("UPDATE " + table + " SET " + field + "=:Foto " + condition, (OracleConnection)m_transactionCnn, (OracleTransaction)m_transaction);
            MemoryStream mstr = new MemoryStream();
            image.Save(mstr, System.Drawing.Imaging.ImageFormat.Jpeg);
            byte[] arrImage = new byte[mstr.Length];
            mstr.Position = 0;
            mstr.Read(arrImage, 0, (int)mstr.Length);
            cmd.Parameters.Add(":Foto", OracleType.Blob, (int)mstr.Length);
            cmd.Parameters[":Foto"].Value = arrImage;
            try
            {
                cmd.ExecuteNonQuery();
                cmd.Dispose();
                result = true;
            }
            catch (OracleException ex)
            {
                Err.Description = ex.Message;
                result = false;
            }
            CloseConnection(true);
            return result;
        }
#endregion
        
        /// <summary>
        /// Exposes the connection that the transactional methods use. The setter casts to
        /// OracleConnection, so giving it any other IDbConnection throws InvalidCastException.
        /// </summary>
        public override IDbConnection TransactionalConnection
        {
            get
            {
                return m_transactionCnn;
            }
            set
            {
                m_transactionCnn = (OracleConnection)value;
            }
        }

        /// <summary>
        /// Calls a stored procedure on its own connection, which the using block disposes. Each
        /// pair is added by name with AddWithValue, and an empty array calls the procedure with no
        /// parameters. Err.Description shows the procedure name in place of a query.
        /// </summary>
        public override bool ExecuteProcedure(string procedureName, System.Collections.Generic.KeyValuePair<string, object>[] parameters)
        {
            bool result = true;
            using (m_cnn = new OracleConnection(connectionString))
            {
                try
                {
                    m_cnn.Open();
                    using (var cmd = new OracleCommand(procedureName, (OracleConnection)m_cnn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        foreach (var parameter in parameters)
                        {
                            cmd.Parameters.AddWithValue(parameter.Key, parameter.Value);
                        }
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (OracleException ex)
                {
                    Err.Code = ex.Code.ToString();
                    Err.Description = string.Format("Query: {2}{0} Oracle Error: {2}{1}", procedureName, ex.Message, '\r');
                    result = false;
                }
                catch (InvalidOperationException ex)
                {
                    Err.Code = "-1";
                    Err.Description = string.Format("Query: {2}{0} Oracle Error: {2}{1}", procedureName, ex.Message, '\r');
                    result = false;
                }
            }
            return result;
        }

        /// <summary>
        /// Reading or replacing the string directly bypasses the ObtainConnectionString builders. A
        /// new value takes effect on the next connection that is opened.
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
