/*
 * Maps a server kind to the stored procedure for that server.
 */
using BD;


namespace DB.Clases {
    public interface IStoredProcedureFactory {
        IStoredProcedure GetStoredProcedure(ServerType server);
    }
}
