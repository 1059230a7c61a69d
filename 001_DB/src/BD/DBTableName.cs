namespace BD
{
    /// <summary>
    /// A name that a table had, with the version from which it applies
    /// </summary>
    public class DBTableName
    {
        public DBTableName(string name, double version)
        {
            Name = name;
            Version = version;
        }

        public string Name { get; set; }

        public double Version { get; set; }
    }
}
