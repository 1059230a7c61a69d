/*
 * Hands out one script per server kind, building it through an overridable hook on first request
 * and caching it for later calls.
 */
using BD;

namespace DB.Clases {
    public abstract class DBScriptFactory : IScriptFactory {
        private IScript _postgres;
        private IScript _sqlServer;


        /// <summary>
        /// Only SqlServer and PostgreSQL are mapped; every other server kind, and any hook left
        /// unoverridden, yields null.
        /// </summary>
        public IScript GetScript(ServerType server) {
            switch (server) {
                case ServerType.SqlServer:
                    return GetSQLServer();
                case ServerType.PostgreSQL:
                    return GetPostgres();
                default:
                    return null;
            }
        }


        /// <summary>
        /// A null from the hook is not cached, so the hook runs again on the next call.
        /// </summary>
        private IScript GetPostgres() {
            if (_postgres == null) _postgres = CreatePostgreSQL();
            return _postgres;
        }

        protected virtual IScript CreatePostgreSQL() {
            return null;
        }

        private IScript GetSQLServer() {
            if (_sqlServer == null) _sqlServer = CreateSQLServer();
            return _sqlServer;
        }

        protected virtual IScript CreateSQLServer() {
            return null;
        }
    }
}
