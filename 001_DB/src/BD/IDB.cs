using CommonData.ErrorCodes;
using System;
using System.Linq;

namespace BD
{
    /// <summary>
    /// Facade over the NSIDB driver of the database that the program registered with
    /// NSIDBProvider. Each instance holds its own connection, and its Transaction* calls share one
    /// transaction until it is committed or rolled back.
    /// </summary>
    public class IDB : IDisposable
    {
        /// <summary>
        /// Error of the last failed operation
        /// </summary>
        public static ExtendedError Err;

        /// <summary>
        /// Driver of this instance
        /// </summary>
        private NSIDB m_db;

        private IDB()
        {
            m_db = NSIDBProvider.GetNSIDB(Settings.Id);
        }

        #region Static members

        /// <summary>
        /// Settings of the registered database
        /// </summary>
        private static DbSettings Settings => NSIDBProvider.DbSettings.First();

        /// <summary>
        /// Server type of the registered database
        /// </summary>
        public static ServerType CurrentServer => Settings.DbServerType;

        /// <summary>
        /// A new connection to the registered database
        /// </summary>
        public static IDB Create()
        {
            return new IDB();
        }

        /// <summary>
        /// A new connection with the given query already run, to be read
        /// </summary>
        public static IDB Create(string query)
        {
            IDB idb = new IDB();
            idb.Query(query);
            return idb;
        }

        /// <summary>
        /// Same as NSIDB.NonQuery, on a connection of its own
        /// </summary>
        public static bool NonQuery(string query)
        {
            IDB idb = new IDB();
            return idb.Track(idb.m_db.NonQuery(query));
        }

        /// <summary>
        /// Same as NSIDB.Save (insert), on a connection of its own
        /// </summary>
        public static bool Save(string table, string[] columns, string[] values)
        {
            IDB idb = new IDB();
            return idb.Track(idb.m_db.Save(table, columns, values));
        }

        /// <summary>
        /// Same as NSIDB.Save (update), on a connection of its own
        /// </summary>
        public static bool Save(string table, string[] columns, string[] values, string key)
        {
            IDB idb = new IDB();
            return idb.Track(idb.m_db.Save(table, columns, values, key));
        }

        #endregion

        /// <summary>
        /// Keeps the driver's error as the last one when the operation failed
        /// </summary>
        private bool Track(bool success)
        {
            if (!success)
            {
                Err = m_db.Err;
            }

            return success;
        }

        #region Reading

        public void Query(string query)
        {
            Query(query, false);
        }

        public void Query(string query, bool useTransaction)
        {
            m_db.Query(query, useTransaction);
            Track(!m_db.HasErrors);
        }

        public bool HasErrors => m_db.HasErrors;

        public bool Read() => m_db.Read();

        public string GetString(string column) => m_db.GetString(column);

        public decimal GetDecimal(string column) => m_db.GetDecimal(column);

        public int FieldCount => m_db.FieldCount;

        public string GetFieldName(int i) => m_db.GetFieldName(i);

        public object GetData(string column) => m_db.GetData(column);

        public void CloseReader() => m_db.CloseReader();

        #endregion

        #region Transaction

        public bool TransactionTableExists(string tableName) => m_db.TransactionTableExists(tableName);

        public FieldExist TransactionFieldExist(string table, string field)
        {
            FieldExist result = m_db.TransactionFieldExist(table, field);
            Track(result != FieldExist.Error);
            return result;
        }

        public bool TransactionalNonQuery(string query) => Track(m_db.TransactionalNonQuery(query));

        public bool TransactionSave(string table, string[] columns, string[] values) => Track(m_db.TransactionSave(table, columns, values));

        public bool TransactionSave(string table, string[] columns, string[] values, string key) => Track(m_db.TransactionSave(table, columns, values, key));

        public bool CommitTransaction() => Track(m_db.CommitTransaction());

        public bool RollbackTransaction() => Track(m_db.RollbackTransaction());

        #endregion

        public void Dispose()
        {
            m_db.Dispose();
        }
    }
}
