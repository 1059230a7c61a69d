/*
 * Returns one cached stored procedure per server kind, created on first request through abstract
 * hooks that each subclass must implement.
 */
using BD;


namespace DB.Clases {
    public abstract class DBStoredProcedureFactory : IStoredProcedureFactory {
        private IStoredProcedure _postgres;
        private IStoredProcedure _sqlServer;

        protected abstract IStoredProcedure CreatePostgreSQL();
        protected abstract IStoredProcedure CreateSQLServer();

        /// <summary>
        /// Only SqlServer is matched explicitly; Oracle, MySql, Access and every other kind fall
        /// through to the PostgreSQL procedure.
        /// </summary>
        public IStoredProcedure GetStoredProcedure(ServerType server) {
            switch (server) {
                case ServerType.SqlServer:
                    return GetSQLServer();
                default:
                    return GetPostgres();
            }
        }

        private IStoredProcedure GetPostgres() {
            if (_postgres == null) _postgres = CreatePostgreSQL();
            return _postgres;
        }

        private IStoredProcedure GetSQLServer() {
            if (_sqlServer == null) _sqlServer = CreateSQLServer();
            return _sqlServer;
        }
    }
}
