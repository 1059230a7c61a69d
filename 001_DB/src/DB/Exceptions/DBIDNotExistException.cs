using System;

namespace DB.Exceptions {
    /// <summary>
    /// Thrown when a database id has not been registered with NSIDBProvider.
    /// </summary>
    public class DBIDNotExistException : Exception {
        public DBIDNotExistException(string message, Exception innerException) : base(message, innerException) {
        }
    }
}
