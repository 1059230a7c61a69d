using System.Collections.Generic;
using DB.Clases;

namespace BD
{
    /// <summary>
    /// Definition of one column of a DbTable, with the version it was added in and, when obsolete,
    /// the version it was dropped in.
    /// </summary>
    public class DBColumn : IVersionable, IObsoletedVersionable
    {
        public DBColumn(string name, DbType dataType, int length, double version)
        {
            Name = name;
            DataType = dataType;
            Length = length;
            CurrentVersion = version;
            Indexes = new List<string>();
        }

        public string Name { get; set; }

        public DbType DataType { get; set; }

        /// <summary>
        /// Length of a Text column, precision of a Decimal one
        /// </summary>
        public int Length { get; set; }

        /// <summary>
        /// Default value of the column; null for none
        /// </summary>
        public object DefaultValue { get; set; }

        public bool IsNotNull { get; set; }

        public bool IsPrimaryKey { get; set; }

        /// <summary>
        /// Names of the indexes the column belongs to
        /// </summary>
        public List<string> Indexes { get; set; }

        public bool IsIndex
        {
            get { return Indexes != null && Indexes.Count > 0; }
        }

        /// <summary>
        /// True for a key or index column
        /// </summary>
        public bool AnyIndex
        {
            get { return IsPrimaryKey || IsIndex; }
        }

        /// <summary>
        /// Field that this column replaces, renamed or moved into it
        /// </summary>
        public string SubtitutedField { get; set; }

        /// <summary>
        /// Table of the field that this column replaces
        /// </summary>
        public string SubtitutedTable { get; set; }

        public UpdateMethod BeforeUpdateMethod { get; set; }

        public UpdateMethod AfterUpdateMethod { get; set; }

        public double CurrentVersion { get; set; }

        public bool IsObsolete { get; set; }

        public double ObsoletedInVersion { get; set; }
    }
}
