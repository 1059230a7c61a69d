using System;

namespace DB.Exceptions {
    /// <summary>
    /// Thrown when the database could not be read, with the layer's error description.
    /// </summary>
    public class DatabaseConnectionErrorException : Exception {
        public DatabaseConnectionErrorException(string message) : base(message) {
        }
    }
}
