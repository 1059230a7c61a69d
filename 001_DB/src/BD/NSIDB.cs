using CommonData.ErrorCodes;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Drawing;
using System.IO;
using System.Linq;

namespace BD
{
    /// <summary>
    /// Class for managing all the data base functions
    /// </summary>
    public abstract class NSIDB : IDisposable
    {
        /// <summary>
        /// The default value for an empty ID
        /// </summary>
        public string DefaultKey = "Codigo";
        /// <summary>
        /// Each driver sets this in its constructor. TransactionTableExists and
        /// GetNumericSeparators choose their SQL dialect from it.
        /// </summary>
        public ServerType CurrentServer;
        /// <summary>
        /// Backing field for HasErrors. The query methods set it on every call, so it only
        /// describes the most recent Query or TransactionalNonQuery.
        /// </summary>
        private bool m_hasErrors;
        /// <summary>
        /// Error that can be passed from innner levels
        /// </summary>
        public ExtendedError Err;
        /// <summary>
        /// Replaces the "[c]" placeholder in table names and queries. For example, "Orders[c]" with
        /// company id "01" becomes "Orders01".
        /// </summary>
        internal string m_companyId;
        /// <summary>
        /// The IDataReader object from the last invoked Query() method
        /// </summary>
        public DbDataReader m_dr = null;
        /// <summary>
        /// Connection for non-transactional calls. A new one is created per call, and the field
        /// keeps the reference afterwards.
        /// </summary>
        protected IDbConnection m_cnn = null;
        /// <summary>
        /// Bound to m_transactionCnn. The two are created together and released together by
        /// CloseTransaction.
        /// </summary>
        protected IDbTransaction m_transaction = null;
        /// <summary>
        /// Separate from m_cnn so a transaction can stay open across many calls until
        /// CommitTransaction, RollbackTransaction or CloseTransaction.
        /// </summary>
        protected IDbConnection m_transactionCnn = null;

        /// <summary>
        /// Settings for connecting to the appropiate database
        /// </summary>
        protected DbSettings m_dbSettings = null;

        /// <summary>
        /// Standar transaction isolation level for transactional connection
        /// </summary>
        protected System.Data.IsolationLevel m_transactionIsolationLevel = System.Data.IsolationLevel.RepeatableRead;

        /// <summary>
        /// Protected constructor to avoid initializating without db
        /// </summary>
        protected NSIDB()
        {

        }

        /// <summary>
        /// Gets wheter theres data to be retrieved.
        /// </summary>
        public abstract bool HasRows { get; }

        /// <summary>
        /// Gets the number of columns in the current row.
        /// </summary>
        public abstract int FieldCount { get; }

        /// <summary>
        /// Retrieves connection 
        /// </summary>
        public abstract IDbConnection TransactionalConnection { get; set; }

        /// <summary>
        /// Obtains the name of the i-th column in the last row obtained in the last Query() call
        /// </summary>
        /// <param name="i">The index of the column</param>
        /// <returns>The name of the specified column</returns>
        public abstract string GetFieldName(int i);

        /// <summary>
        /// Method to call a procedure in the DB
        /// </summary>
        /// <param name="procedureName">Name of the procedure in the DB</param>
        /// <param name="parameters">Collection with the parameters for the SP</param>
        /// <returns>Wheter the procedure was executed successfully</returns>
        public abstract bool ExecuteProcedure(string procedureName, KeyValuePair<string, object>[] parameters);

        #region Non Transactional Queries

        /// <summary>
        /// Starts a connection, executes an SQL non-query (INSERT, DELETE, UPDATE), closes the connection and reports the result.
        /// </summary>
        /// <param name="query">The SQL instruction to execute</param>
        /// <returns>Wheter the query was executed successfully</returns>
        public abstract bool NonQuery(string query);

        /// <summary>
        /// Tries to connect to the database server and close the connection after that.
        /// </summary>
        /// <returns>True if succeds, false if fails.</returns>
        public abstract bool TestConnection();

        /// <summary>
        /// Creates a database with the given name
        /// </summary>
        /// <param name="databaseName"></param>
        /// <returns></returns>
        public abstract bool CreateDatabase(string databaseName);

        /// <summary>
        /// Starts a connection, executes an SQL scalar function and closes the connection, returning the result of the query. 
        /// (For example: <code>SELECT COUNT(*) FROM ods;</code> or <code>SELECT SUM(Numdoc) FROM ods;</code>)
        /// </summary>
        /// <param name="query">The SQL query to execute</param>
        /// <returns>The value specified in the SELECT query</returns>
        public abstract long Scalar(string query);

        #region Save, Delete, Previous, Next (no transactional)

        /// <summary>
        /// Generates an INSERT INTO [Table] ([Columns]) VALUES ([Values]) statement with the specified parameters and executes it 
        /// (Only works for inserting new records)
        /// </summary>
        /// <param name="table">The name of the table</param>
        /// <param name="columns">The columns of the table to fill in</param>
        /// <param name="values">The values to put in those columns</param>
        /// <returns>Wheter the record was saved successfully</returns>
        /// <example>For example, this code:
        /// <para><code>string[] col = {"Name", "Vat", "Streetname"}; </code></para>
        /// <para><code>string[] val = {"Bill Gates", "000000000", "1 Microsoft Way"}; </code></para>
        /// <para><code>NSIDB.Save("customers", col, val); </code></para>
        /// ... will generate the following query:
        /// <para><code>INSERT INTO customers 
        /// ([Name], [Vat], [Streetname]) VALUES ('Bill Gates', '000000000', '1 Microsoft Way')</code></para>
        /// </example>
        public abstract bool Save(string table, string[] columns, string[] values);

        /// <summary>
        /// Generates an UPDATE [Table] SET [Columns] = [Values] with the specified parameters and WHERE [Key] and executes it 
        /// (Only works for updating existing records)
        /// </summary>
        /// <param name="table">The name of table</param>
        /// <param name="columns">The colums of the table to be filled in</param>
        /// <param name="values">The values of those columns</param>
        /// <param name="key">The search string in the format of "Id = 'Client'"</param>
        /// <returns>Wheter the query was executed successfully</returns>
        /// <example>For example, this code:
        /// <para><code>string[] col = {"Name", "Vat", "Streetname"}; </code></para>
        /// <para><code>string[] val = {"Bill Gates", "000000000", "1 Microsoft Way"}; </code></para>
        /// <para><code>NSIDB.Save("customers", col, val, "Code = 01"); </code></para>
        /// ... will generate the following query:
        /// <para><code>UPDATE customers 
        /// SET [Name] = 'Bill Gates', [Vat] = '000000000', [Streetname] = '1 Microsoft Way' WHERE Code = 01</code></para>
        /// </example>
        public abstract bool Save(string table, string[] columns, string[] values, string key);

        /// <summary>
        /// Deletes all the recods in a table
        /// </summary>
        /// <param name="table">The name of the table</param>
        /// <returns>Wheter the records were deleted sucessfully</returns>
        public abstract bool Delete(string table);

        /// <summary>
        /// Deletes records in a table that match a given condition.
        /// </summary>
        /// <param name="table">The name of the table</param>
        /// <param name="condition">The condition to match</param>
        /// <returns>Wheter the records were deleted sucessfully</returns>
        public abstract bool Delete(string table, string condition);

        /// <summary>
        /// Retrieves the record previous to the specified one.
        /// </summary>
        /// <param name="table">The name of the table</param>
        /// <param name="id">The ID of the matching record</param>
        /// <returns>The previous matching record</returns>
        public abstract NSIDB Previous(string table, string id);

        /// <summary>
        /// Retrieves the record previous to the specified ID in the given table.
        /// </summary>
        /// <param name="table">The name of the table</param>
        /// <param name="idField">The name of the column with the IDs</param>
        /// <param name="idValue">The value of the ID</param>
        /// <returns>The previous matching record</returns>
        /// <example>
        /// <para>Given the table Clients with the following data: 
        /// <code>C100 C101 C102 C103 C104 C105 C106</code></para>
        /// ... the code:
        /// <code>TFR.Previous("Clients", "Code", "C104")</code>
        /// ... will retrieve C103 from the DB.
        /// 
        /// <para>If C104 is not a client, TFR will return null </para>
        /// </example>
        public abstract NSIDB Previous(string table, string idField, string idValue);

        /// <summary>
        /// Retrieves the record previous to the specified ID in the given table.
        /// </summary>
        /// <param name="table">The name of the table</param>
        /// <param name="idField">The name of the column with the IDs</param>
        /// <param name="idValue">The value of the ID</param>
        /// <param name="constantKey">Name of optional field key</param>
        /// <param name="constantValue">Value of optional field key</param>
        /// <returns>The previous matching record</returns>
        /// <example>
        /// <para>Given the table Clients with the following data: 
        /// <code>C100 C101 C102 C103 C104 C105 C106</code></para>
        /// ... the code:
        /// <code>TFR.Previous("Clients", "Code", "C104")</code>
        /// ... will retrieve C103 from the DB.
        /// 
        /// <para>If C104 is not a client, TFR will return null </para>
        /// </example>
        public abstract NSIDB Previous(string table, string idField, string idValue, string constantKey, string constantValue);

        /// <summary>
        /// Retrieves the record previous to the specified ID in the given table.
        /// </summary>
        /// <param name="table">The name of the table</param>
        /// <param name="idField">The name of the column with the IDs</param>
        /// <param name="idValue">The value of the ID</param>
        /// <param name="idType">Report's Type</param>
        /// <returns>The previous matching record</returns>
        public abstract NSIDB PreviousReport(string table, string idField, string idValue, string idType);

        /// <summary>
        /// Retrieves the record next to the specified one.
        /// </summary>
        /// <param name="table">The name of the table</param>
        /// <param name="id">The ID of the matching record</param>
        /// <returns>The next matching record</returns>
        public abstract NSIDB Next(string table, string id);

        /// <summary>
        /// Retrieves the record next to the specified ID in the given table.
        /// </summary>
        /// <param name="table">The name of the table</param>
        /// <param name="idField">The name of the column with the IDs</param>
        /// <param name="idValue">The value of the ID</param>
        /// <returns>The previous matching record</returns>
        public abstract NSIDB Next(string table, string idField, string idValue);

        /// <summary>
        /// Retrieves the record next to the specified ID in the given table.
        /// </summary>
        /// <param name="table">The name of the table</param>
        /// <param name="idField">The name of the column with the IDs</param>
        /// <param name="idValue">The value of the ID</param>
        /// <param name="constantKey">Name of optional field key</param>
        /// <param name="constantValue">Value of optional field key</param>
        /// <returns>The next matching record</returns>
        public abstract NSIDB Next(string table, string idField, string idValue, string constantKey, string constantValue);

        /// <summary>
        /// Retrieves the record next to the specified ID in the given table.
        /// </summary>
        /// <param name="table">The name of the table</param>
        /// <param name="idField">The name of the column with the IDs</param>
        /// <param name="idValue">The value of the ID</param>
        /// <param name="idType">Report's Type</param>
        /// <returns>The next matching record</returns>
        public abstract NSIDB NextReport(string table, string idField, string idValue, string idType);

        #endregion
        #endregion

        /// <summary>
        /// Checks whether a database exists
        /// </summary>
        /// <param name="name">Name of database to test</param>
        /// <returns></returns>
        public abstract bool DatabaseExists(string name);

        /// <summary>
        /// Saves a new image (Picture Box) into the database (increments the value)
        /// </summary>
        /// /// <param name="image">The image to save</param>
        /// <param name="table">The table to save into</param>
        /// <param name="field">The field in the table to save into.</param>
        /// <param name="condition">The intruction that identifies the record to save into</param>
        /// <returns>true if success</returns>
        public abstract bool PictureBoxToBD(System.Drawing.Image image, string table, string field, string condition);

        /// <summary>
        /// Saves a new image (Picture Box) into the database (increments the value)
        /// </summary>
        /// <param name="table">Table that we want to save the information</param>
        /// <param name="fields">Table that we want to save the information</param>
        /// <param name="data">Table that we want to save the information</param>
        /// <param name="photo">Photo of Face</param>
        /// <returns>true if success</returns>
        public abstract bool SaveNewFaceToBD(string table, string[] fields, string[] data, byte[] photo);

        /// <summary>
        ///  Modifies an image (Picture Box) saved into the database
        /// </summary>
        /// <param name="table">The table to modify in</param>
        /// <param name="field">The field to modify</param>
        /// <param name="condition">The intruction that identifies the record to modify</param>
        /// <param name="image">Image to modify</param>
        /// <returns>true if success</returns>
        public abstract bool ModifyFaceInDB(string table, string field, string condition, byte[] image);

        #region Transactional queries

        /// <summary>
        /// Executes a query either in transactional or non-transactional mode.
        /// </summary>
        /// <param name="query"></param>
        /// <param name="useTransaction"></param>
        public abstract void Query(string query, bool useTransaction);


        /// <summary>
        /// Same as NonQuery, but runs as part of a transaction.
        /// </summary>
        /// <param name="query">The SQL instruction to execute</param>
        /// <returns>Wheter the query was executed successfully</returns>
        public abstract bool TransactionalNonQuery(string query);

        /// <summary>
        /// Same as Scalar but runs as part of a transaction.
        /// </summary>
        /// <param name="query">The SQL query to execute</param>
        /// <returns>The value specified in the SELECT query</returns>
        public abstract long TransactionScalar(string query);

        /// <summary>
        /// Same as Save() but runs as part of a transaction
        /// </summary>
        /// <param name="table">The table to save in</param>
        /// <param name="columns">The array of columns to save</param>
        /// <param name="values">The array of values to save</param>
        /// <returns>Wheter the insert query was executed successfully or not</returns>
        public abstract bool TransactionSave(string table, string[] columns, string[] values);

        /// <summary>
        /// Same as Save() but runs as part of a transaction
        /// </summary>
        /// <param name="table">The table to save in</param>
        /// <param name="columns">The array of columns to save</param>
        /// <param name="values">The array of values to save</param>
        /// <param name="key">The keyfield to save in</param>
        /// <returns>Wheter the update query was executed successfully or not</returns>
        public abstract bool TransactionSave(string table, string[] columns, string[] values, string key);

        /// <summary>
        /// Same as PictureBoxToBD() but runs as part of a transaction
        /// </summary>
        /// <param name="image">The image to save</param>
        /// <param name="table">The table to save into</param>
        /// <param name="field">The field in the table to save into.</param>
        /// <param name="condition">The intruction that identifies the record to save into</param>
        /// <returns>true if success</returns>
        public abstract bool TransactionalPictureBoxToBD(System.Drawing.Image image, string table, string field, string condition);
        #endregion

        /// <summary>
        /// Executes a query without using transactions.
        /// 
        /// Opens a connection, executes an SQL query and leaves the resulting IDataReader in the
        /// DataReader property of the object
        /// </summary>
        /// <param name="query">The SQL query to execute</param>
        public void Query(string query) => Query(query, false);

        /// <summary>
        /// Get or sets whether there are errors in NSIDB.
        /// </summary>
        public bool HasErrors
        {
            // Settable so callers can clear the flag themselves. The query methods also overwrite
            // it on each call.
            get => m_hasErrors;
            set => m_hasErrors = value;
        }

        /// <summary>
        /// Obtains CNPJ for current database
        /// </summary>
        public String CompanyId => m_dbSettings.CompanyId;

        /// <summary>
        /// Obtains Db aditional settings for current database
        /// </summary>
        public DbSettings DatabaseSettings => m_dbSettings;

        /// <summary>
        /// Select the isolation level for tranlational conneciton
        /// </summary>
        public System.Data.IsolationLevel TransactionIsolationLevel
        {
            get => m_transactionIsolationLevel;
            set => m_transactionIsolationLevel = value;
        }

        /// <summary>
        /// Closes the currently opened connection, if any.
        /// </summary>
        public virtual void CloseConnection(bool ckeckOpenState)
        {
            // Any non-null connection is closed and disposed. The field still holds the disposed
            // object afterwards.
            bool closeConnection = m_cnn != null;

            if (ckeckOpenState && IsOpen())
            {
                closeConnection = true;
            }

            if (closeConnection)
            {
                m_cnn.Close();
                m_cnn.Dispose();
            }
        }

        /// <summary>
        /// Verifies if a connection is open
        /// </summary>
        /// <returns></returns>
        protected virtual bool IsOpen()
        {
            // A null connection counts as not open, so this never throws.
            if (m_cnn != null && (m_cnn.State == ConnectionState.Open))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Closes the transaction, if any
        /// </summary>
        public virtual void CloseTransaction()
        {
            // The transaction is disposed before the connection it runs on. Both fields are
            // nulled, so repeated calls do nothing, and the next transactional call opens a fresh
            // pair.
            if (m_transaction != null)
            {
                m_transaction.Dispose();
                m_transaction = null;
            }

            if (m_transactionCnn != null)
            {
                m_transactionCnn.Close();
                m_transactionCnn.Dispose();
                m_transactionCnn = null;
            }
        }

        /// <summary>
        /// Commits the currently opened transaction
        /// </summary>
        public virtual bool CommitTransaction()
        {
            // With no open transaction this returns true and does nothing. Err has to be assigned
            // before a failing call, since the catch blocks write into it.
            try
            {
                if (m_transaction != null)
                {
                    m_transaction.Commit();
                    // The finally block calls CloseTransaction again. The second call finds both
                    // fields null and does nothing.
                    CloseTransaction();
                }

            }
            catch (System.InvalidOperationException iopException)
            {
                Err.Description = iopException.Message;
                return false;
            }
            catch (System.ArgumentException argException)
            {
                Err.Description = argException.Message;
                return false;
            }
            finally
            {
                // Runs on failure too, so a failed commit still releases the connection and leaves
                // no transaction to roll back afterwards.
                CloseTransaction();
            }

            return true;
        }

        /// <summary>
        /// Rolls the currently opened transaction back.
        /// </summary>
        /// <returns></returns>
        public virtual bool RollbackTransaction()
        {
            try
            {
                // This tests the connection's state rather than m_transaction, relying on both
                // being opened together. Other exception types propagate, but the finally block
                // still closes the transaction.
                if (IsTransactionOpen())
                {
                    m_transaction.Rollback();
                }
            }
            catch (System.InvalidOperationException ioException)
            {
                Err.Description = ioException.Message;
                return false;
            }
            catch (System.ArgumentException argException)
            {
                Err.Description = argException.Message;
                return false;
            }
            finally
            {
                // The transaction and its connection are released whether or not the rollback
                // succeeded.
                CloseTransaction();
            }

            return true;
        }

        /// <summary>
        /// Checks if current transaction is open
        /// </summary>
        /// <returns></returns>
        protected virtual bool IsTransactionOpen()
        {
            // Only an open connection counts. A closed or broken one leads the transactional
            // methods to start a new transaction.
            if (m_transactionCnn != null && (m_transactionCnn.State == ConnectionState.Open))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Deletes all the recods in a table
        /// </summary>
        /// <param name="table">The name of the table</param>
        /// <returns>Wheter the records were deleted sucessfully</returns>
        public virtual bool TransactionDelete(string table)
        {
            // Only the table name gets "[c]" replaced here. Deleting without a condition empties
            // the whole table inside the current transaction.
            string sql = "DELETE FROM " + table.Replace("[c]", m_companyId);
            return TransactionalNonQuery(sql);
        }

        /// <summary>
        /// Deletes records in a table that match a given condition.
        /// </summary>
        /// <param name="table">The name of the table</param>
        /// <param name="condition">The condition to match</param>
        /// <returns>Wheter the records were deleted sucessfully</returns>
        public virtual bool TransactionDelete(string table, string condition)
        {
            // The condition is appended verbatim after WHERE. It must be a complete SQL predicate,
            // such as "Code = '01'".
            string sql = "DELETE FROM " + table.Replace("[c]", m_companyId) + " WHERE " + condition;
            return TransactionalNonQuery(sql);
        }

        /// <summary>
        /// Checks if a certain field exists inside of a table.
        /// </summary>
        /// <param name="table">The table to check</param>
        /// <param name="field">The field to check</param>
        /// <returns>FieldExist.Exist: The field exists, 
        /// FieldExist.NonExist: The field doesn't exist, 
        /// FieldExist.Error: There were errors</returns>
        public virtual FieldExist TransactionFieldExist(string table, string field)
        {
            // The result stays NotExist unless a column name matches. Error is returned only when
            // the query itself failed.
            FieldExist fieldExists = FieldExist.NotExist;

            // Runs inside the transaction, opening one if none is open. Only the column metadata
            // of the reader is inspected, and no row is read.
            Query("SELECT * FROM " + table, true);
            if (HasErrors)
            {
                CloseReader();
                return FieldExist.Error;
            }

            // The loop stops at the first match. Names are compared after ToUpper, so "codigo"
            // matches "Codigo".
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

        /// <summary>
        /// Checks if a table exists in the connected database.
        /// </summary>
        /// <param name="tableName">The name of the table</param>
        /// <returns>true if exists, false if not.</returns>
        public virtual bool TransactionTableExists(string tableName)
        {
            // Starts as true, so a server type without a case below, such as PostgreSQL, reports
            // that the table exists.
            bool exists = true;
            tableName = tableName.Replace("[c]", m_companyId);

            switch (CurrentServer)
            {
                case ServerType.SqlServer:
                    // Doubling each apostrophe keeps a name like "O'Brien" inside the string
                    // literal.
                    exists = TransactionScalar("SELECT count(name) FROM sysobjects WHERE xtype = 'U' AND name='" + tableName.Replace("'", "''") + "'") > 0;
                    break;

                case ServerType.MySql:
                    // An underscore is a wildcard of LIKE, so it is escaped to match only itself.
                    Query("SHOW TABLES LIKE '" + tableName.Replace("'", "''").Replace("_", "\\_") + "'", true);
                    // HasRows is read before CloseReader, because the reader is gone afterwards.
                    exists = HasRows;
                    CloseReader();
                    break;

                case ServerType.Access:
                    // Existence is inferred from whether the SELECT fails. The name is inserted
                    // unquoted and unescaped, so a name with spaces fails and reports false.
                    Query("SELECT TOP 1 * FROM " + tableName, true);
                    exists = !HasErrors;
                    CloseReader();
                    break;

                case ServerType.Oracle:
                    // The comparison with TABLE_NAME is exact, so the name has to be passed in the
                    // case in which Oracle stores it.
                    exists = TransactionScalar("SELECT COUNT(*) FROM ALL_TABLES WHERE TABLE_NAME = '" + tableName.Replace("'", "''") + "'") > 0;
                    break;

                case ServerType.SQLite:
                    exists = TransactionScalar("SELECT count(name) FROM sqlite_master WHERE type='table' AND name='" + tableName.Replace("'", "''") + "'") > 0;
                    break;
            }

            return exists;
        }

        #region Getting data from the _dr IDataReader

        /// <summary>
        /// Reads the next record of the current DataReader
        /// </summary>
        /// <returns>Returns true if there is still data to read, false if otherwise</returns>
        public virtual bool Read()
        {
            // Returns false when no reader exists, so a read loop after a failed Query simply does
            // not run.
            if (m_dr != null)
                return m_dr.Read();
            else
                return false;
        }

        /// <summary>
        /// Sets the current DataReader to close
        /// </summary>
        public virtual void CloseReader()
        {
            if (m_dr != null)
            {
                // Nulling the field makes repeated calls harmless and makes Read return false
                // afterwards.
                m_dr.Close();
                m_dr.Dispose();
                m_dr = null;
            }
        }


        /// <summary>
        /// Gets value of the specified column
        /// </summary>
        /// <param name="Column">The column name to find</param>
        /// <returns>The value in the column</returns>
        public virtual object GetData(string Column)
        {
            // An empty string stands in for NULL, so callers never receive DBNull from this
            // overload.
            return GetData(Column, "");
        }

        /// <summary>
        /// Gets value of the specified column
        /// </summary>
        /// <param name="Column">The column name to find</param>
        /// <param name="Default">The default value if null</param>
        /// <returns>The value in the column</returns>
        public virtual object GetData(string Column, object Default)
        {
            // The reader has to be positioned on a row by a prior Read() that returned true. The
            // column is looked up by name on every access.
            if (m_dr[Column] == DBNull.Value)
                return Default;
            return m_dr[Column];
        }

        /// <summary>
        /// Gets a string from the specified column
        /// </summary>
        /// <param name="Column">The column name to find</param>
        /// <returns>The string value in the column</returns>
        public virtual string GetString(string Column)
        {
            return GetString(Column, "");
        }

        /// <summary>
        /// Gets a string from the specified column
        /// </summary>
        /// <param name="Column">The column name to find</param>
        /// <param name="Default">The default value if null</param>
        /// <returns>The string value in the column</returns>
        public virtual string GetString(string Column, string Default)
        {
            if (m_dr[Column] == DBNull.Value) { return Default; };
            // The cast requires a text column, and any other type throws InvalidCastException.
            // Leading and trailing spaces are removed, so "AB  " from a fixed-width column becomes
            // "AB".
            return ((string)m_dr[Column]).Trim();
        }

        /// <summary>
        /// Gets an int from the specified column
        /// </summary>
        /// <param name="Column">The column name to find</param>
        /// <returns>The int value in the column</returns>
        public virtual int GetInt(string Column)
        {
            return GetInt(Column, 0);
        }

        /// <summary>
        /// Gets an int from the specified column
        /// </summary>
        /// <param name="Column">The column name to find</param>
        /// <param name="Default">The default value if null</param>
        /// <returns>The int value in the column</returns>
        public virtual int GetInt(string Column, int Default)
        {
            if (m_dr[Column] == DBNull.Value) { return Default; };
            // Convert.ToInt32 rounds fractional values to the nearest even number, so 2.5 becomes
            // 2 and 3.5 becomes 4. Values outside the int range throw OverflowException.
            return Convert.ToInt32(m_dr[Column]);
        }

        /// <summary>
        /// Gets an long from the specified column
        /// </summary>
        /// <param name="column">The column name to find</param>
        /// <returns>The long value in the column</returns>
        public virtual long GetLong(string column)
        {
            // The default is taken as an int and widened to long.
            return GetLong(column, 0);
        }
        /// <summary>
        /// Gets an long from the specified column
        /// </summary>
        /// <param name="Column">The column name to find</param>
        /// <param name="Default">The default value if null</param>
        /// <returns>The long value in the column</returns>
        public virtual long GetLong(string Column, int Default)
        {
            if (m_dr[Column] == DBNull.Value) { return Default; };
            // Convert.ToInt64 accepts any numeric type or a numeric string. Out-of-range values
            // throw OverflowException.
            return Convert.ToInt64(m_dr[Column]);
        }

        /// <summary>
        /// Gets a decimal type from the specified column
        /// </summary>
        /// <param name="Column">The column name to find</param>
        /// <returns>The decimal value in the column</returns>
        public virtual Decimal GetDecimal(string Column)
        {
            return GetDecimal(Column, 0);
        }

        /// <summary>
        /// Gets a decimal type from the specified column
        /// </summary>
        /// <param name="Column">The column name to find</param>
        /// <param name="Default">The default value if null</param>
        /// <returns>The decimal value in the column</returns>
        public virtual Decimal GetDecimal(string Column, decimal Default)
        {
            if (m_dr[Column] == System.DBNull.Value) { return Default; }
            // Integer and floating columns convert exactly within decimal's range. Text must parse
            // as a number under the current culture.
            return Convert.ToDecimal(m_dr[Column]);
        }

        /// <summary>
        /// Gets a bool type from the specified column
        /// </summary>
        /// <param name="Column">The column name to find</param>
        /// <returns>The boolean value in the column</returns>
        public virtual bool GetBool(string Column)
        {
            return GetBool(Column, false);
        }

        /// <summary>
        /// Gets a bool type from the specified column
        /// </summary>
        /// <param name="Column">The column name to find</param>
        /// <param name="Default">The default value if null</param>
        /// <returns>The boolean value in the column</returns>
        public virtual bool GetBool(string Column, bool Default)
        {
            if (m_dr[Column] == System.DBNull.Value) { return Default; }
            // A number converts to true when nonzero. Text must read "True" or "False", ignoring
            // case, so a text value "1" throws FormatException.
            return Convert.ToBoolean(m_dr[Column]);
        }

        /// <summary>
        /// Returns null for a NULL column, and also when the bytes cannot be decoded as an image,
        /// because the decode error is swallowed.
        /// </summary>
        public virtual System.Drawing.Image GetFoto(string column)
        {
            if (m_dr[column] != DBNull.Value)
            {
                Byte[] photo = (byte[])m_dr[column];
                try
                {
                    // The MemoryStream is deliberately left open. An Image created from a stream
                    // needs that stream for as long as the image is used.
                    return Image.FromStream(new MemoryStream(photo));
                }
                catch
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Determines current decimal and thousand separators (mostly on Oracle servers)
        /// </summary>
        /// <param name="decimalSeparator"></param>
        /// <param name="thousandSeparator"></param>
        /// <returns></returns>
        public virtual bool GetNumericSeparators(out string decimalSeparator, out string thousandSeparator)
        {
            // Every server other than Oracle keeps the defaults "." and ",".
            string value = string.Empty;
            decimalSeparator = ".";
            thousandSeparator = ",";

            if (CurrentServer == ServerType.Oracle)
            {
                string query = "SELECT * FROM nls_session_parameters WHERE parameter = 'NLS_NUMERIC_CHARACTERS'";
                // Uses a non-transactional query, so it works even while a transaction is open on
                // this instance.
                Query(query);
                if (Read())
                {
                    value = GetString("VALUE"); //Should be insensitive
                    // NLS_NUMERIC_CHARACTERS holds the decimal character first and the group
                    // character second. For example, ",." gives decimal "," and thousand ".". A
                    // value shorter than two characters throws IndexOutOfRangeException.
                    decimalSeparator = value[0].ToString();
                    thousandSeparator = value[1].ToString();
                }
                CloseReader();
            }
            // Reflects only the outcome of the Oracle query. On other servers it reports whatever
            // HasErrors already held.
            return !HasErrors;
        }




        #endregion

        #region IDisposable Members

        /// <summary>
        /// The reader is closed before the transaction, so a reader on the transactional connection
        /// is not left over a disposed connection.
        /// </summary>
        public void Dispose()
        {
            CloseReader();
            CloseTransaction();
        }

        #endregion
    }
}
