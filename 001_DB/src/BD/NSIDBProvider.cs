using DB.Exceptions;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;

namespace BD
{
    /// <summary>
    /// Creates instances of the appropiate drivers, independently of the server type desired.
    /// Usage:
    /// <example>
    /// NSIDB ndb = NSDProvider.GetNSIDB(serverName, databaseName, user, userpass)
    /// NSDB.NonQuery("Delete from Countries");
    /// </example>
    /// </summary>
    public class NSIDBProvider
    {
        /// <summary>
        /// Snapshot is only the default for the lookup by id. The overload taking DbSettings always
        /// applies Snapshot.
        /// </summary>
        const IsolationLevel DEFAULT_ISOLATIONLEVEL = IsolationLevel.Snapshot;

        /// <summary>
        /// Collection of available databases.
        /// </summary>
        static Dictionary<string, DbSettings> m_databases = new Dictionary<string, DbSettings>();

        /// <summary>
        /// Control critic access to the _db collection from multiple threads
        /// </summary>
        static ReaderWriterLockSlim m_semaphore = new ReaderWriterLockSlim();

        /// <summary>
        /// Obtains list of currently loaded db settings
        /// </summary>
        public static IEnumerable<DbSettings> DbSettings
        {
            get
            {
                // The values are copied under the read lock, so callers enumerate a snapshot that
                // later Add or Delete calls cannot change.
                m_semaphore.EnterReadLock();
                var dbReturn = m_databases.Values.ToList();
                m_semaphore.ExitReadLock();

                return dbReturn;
            }
        }

        /// <summary>
        /// Gets a NSIDB object which implements a specific database driver. Uses the specified database Id and isolation level.
        /// </summary>
        /// <param name="dbId">Database Id in the DB list</param>
        /// <param name="isolationLevel">Db isolation level</param>
        /// <returns></returns>
        public static NSIDB GetNSIDB(string dbId, IsolationLevel isolationLevel = DEFAULT_ISOLATIONLEVEL)
        {
            NSIDB database = null;
            DbSettings settings;
            try
            {
                // The lock is held while the driver is constructed. Both the success path and the
                // catch release it exactly once.
                m_semaphore.EnterReadLock();

                // A null dbId makes TryGetValue throw ArgumentNullException. It reaches the caller
                // after the catch releases the lock.
                if (m_databases.TryGetValue(dbId, out settings))
                {
                    switch (settings.DbServerType)
                    {
                        case ServerType.SqlServer:
                            database = new NSSQLServer(settings);
                            break;
                        case ServerType.MySql:
                            database = new NSMySQL(settings);
                            break;
                        case ServerType.SQLite:
                            database = new NSSQLite(settings);
                            break;
                        case ServerType.Access:
                            database = new NSAccess(settings);
                            break;
                        case ServerType.Oracle:
                            database = new NSOracle(settings);
                            break;
                        case ServerType.PostgreSQL:
                            database = new NSPostgresSQL(settings);
                            break;
                    }
                }
                else
                {
                    // An unknown id throws instead of returning null. The catch below releases the
                    // read lock before rethrowing.
                    throw new DBIDNotExistException("Database id not found", null);
                }

                // A server type with no case above leaves database null. This line then throws
                // NullReferenceException, which the catch rethrows.
                database.TransactionIsolationLevel = isolationLevel;

                m_semaphore.ExitReadLock();
            }
            catch
            {
                m_semaphore.ExitReadLock();
                throw;
            }

            return database;
        }
        /// <summary>
        /// Gets a NSIDB object which implements a specific database driver. Uses the specified database Id and isolation level.
        /// </summary>
        /// <param name="settings">Db sttings</param>        
        /// <returns></returns>
        public static NSIDB GetNSIDB(DbSettings settings)
        {
            NSIDB database = null;
            switch (settings.DbServerType)
            {
                case ServerType.SqlServer:
                    database = new NSSQLServer(settings);
                    break;
                case ServerType.SQLite:
                    database = new NSSQLite(settings);
                    break;
                case ServerType.MySql:
                    database = new NSMySQL(settings);
                    break;
                case ServerType.Access:
                    database = new NSAccess(settings);
                    break;
                case ServerType.Oracle:
                    database = new NSOracle(settings);
                    break;
                case ServerType.PostgreSQL:
                    database = new NSPostgresSQL(settings);
                    break;
                default:
                    throw new Exception("DBServer not supported, please, select a SQLServer instance instead.");
            }

            // The level is always Snapshot here; this overload takes no isolation argument.
            database.TransactionIsolationLevel = IsolationLevel.Snapshot;

            return database;
        }

        /// <summary>
        /// Adds a database configuration to the current list of available databases.
        /// </summary>
        /// <param name="settings">DbSettings object with the configuration lists as set by SetDbSettings()</param>
        public static void AddNSIDBConfig(DbSettings settings)
        {
            // A null settings object or an empty Id is ignored without any error. An existing Id
            // is replaced by the new settings.
            if (settings != null && !String.IsNullOrEmpty(settings.Id))
            {
                m_semaphore.EnterWriteLock();
                m_databases[settings.Id] = settings;
                m_semaphore.ExitWriteLock();
            }
        }

        /// <summary>
        /// Deletes a database configuration from the current list of available databases.
        /// </summary>
        /// <param name="dbId">Database Id</param>
        public static bool DeleteNSIDB(string dbId)
        {
            // Returns false for an absent id. A null id also gives false, because the
            // ArgumentNullException is caught.
            m_semaphore.EnterWriteLock();
            bool result;
            try
            {
                result = m_databases.Remove(dbId);
            }
            catch
            {
                result = false;
            }
            m_semaphore.ExitWriteLock();

            return result;
        }

        /// <summary>
        /// Public function that allows access to the DBSettings class for the desired dbId.
        /// </summary>
        /// <param name="dbId">The ID of the desired database configuration</param>
        /// <returns></returns>
        public static DbSettings GetDbSettings(string dbId)
        {
            m_semaphore.EnterReadLock();

            DbSettings settings;
            try
            {
                // settings is null when the id is absent. A null dbId throws ArgumentNullException
                // after the finally releases the lock.
                m_databases.TryGetValue(dbId, out settings);
            }
            finally
            {
                m_semaphore.ExitReadLock();
            }

            return settings;
        }
    }
}
