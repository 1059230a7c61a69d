/*
 * Base for versioned stored procedures: a subclass supplies the drop and create steps, and
 * CreateOrUpdateStoredProcedure runs them in that order for one company.
 */
using System;
using System.IO;
using System.Reflection;
using BD;


namespace DB.Clases {
    public abstract class DBStoredProcedure : IStoredProcedure {
        protected string m_procedureName;
        /// <summary>
        /// Procedure files are looked up in Scripts\StoredProcedures beside the executing assembly.
        /// </summary>
        protected string m_appPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\Scripts\\StoredProcedures\\";

        protected DBStoredProcedure(string procedureName, Double version, Boolean isObsolete, Double obsoletedInVersion = 0) {
            m_procedureName = procedureName;
            CurrentVersion = version;
            IsObsolete = isObsolete;
            ObsoletedInVersion = obsoletedInVersion;
        }

        public Double CurrentVersion { get; set; }

        public Boolean IsObsolete { get; set; }

        public Double ObsoletedInVersion { get; set; }

        protected abstract bool CreateStoredProcedure(IDB transaction, string companyID);

        public abstract bool DropStoredProcedure(IDB transaction, string companyID);

        /// <summary>
        /// m_procedureName is a format string whose {0} becomes the company id, so a name
        /// containing {0} differs for each company.
        /// </summary>
        protected string GetProcedureName(string companyID) {
            return string.Format(m_procedureName, companyID);
        }

        protected string ReadScript(string file, string companyID) {
            return string.Format(File.ReadAllText(file), companyID);
        }

        /// <summary>
        /// Create runs only if the drop returned true; otherwise false is returned and nothing is
        /// created.
        /// </summary>
        public bool CreateOrUpdateStoredProcedure(IDB transaction, string companyID) {
            bool result = DropStoredProcedure(transaction, companyID);
            if (result) result = CreateStoredProcedure(transaction, companyID);
            return result;
        }
    }
}
