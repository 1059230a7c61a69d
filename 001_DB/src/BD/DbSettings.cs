namespace BD
{
    /// <summary>
    /// Settings for connecting to one database, registered with NSIDBProvider under its Id.
    /// </summary>
    public class DbSettings
    {
        /// <summary>
        /// Id of the database in NSIDBProvider's list
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Engine of the database
        /// </summary>
        public ServerType DbServerType { get; set; }

        /// <summary>
        /// Company code that replaces [c] in the queries
        /// </summary>
        public string CompanyId { get; set; }

        /// <summary>
        /// Address of the server, with the port after a comma ("host,port")
        /// </summary>
        public string ServerAddress { get; set; }

        /// <summary>
        /// Name of the database (the file, for SQLite and Access)
        /// </summary>
        public string Database { get; set; }

        public string User { get; set; }

        public string Password { get; set; }

        /// <summary>
        /// How the driver logs in to the server
        /// </summary>
        public AuthentificationSystem DbAuthentificationSystem { get; set; }
    }
}
