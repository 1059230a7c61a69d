/*
 * Maps a server kind to the script to run on it.
 */
using BD;


namespace DB.Clases {
    public interface IScriptFactory {
        IScript GetScript(ServerType server);
    }
}
