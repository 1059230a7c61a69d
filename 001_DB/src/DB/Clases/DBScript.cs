/*
 * Base for versioned database scripts: a subclass supplies the drop and create steps, and
 * CreateOrUpdateScript runs them in that order for one company, with names and file text templated
 * on the company id.
 */
using System;
using System.IO;
using System.Reflection;
using BD;

namespace DB.Clases {
    public abstract class DBScript : IScript {
        protected string m_name;
        protected string appPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\Scripts\\";

        protected DBScript(string scriptName, Double version, Boolean isObsolete, Double obsoletedInVersion = 0) {
            m_name = scriptName;
            CurrentVersion = version;
            IsObsolete = isObsolete;
            ObsoletedInVersion = obsoletedInVersion;
        }

        public Double CurrentVersion { get; set; }

        public Boolean IsObsolete { get; set; }

        public Double ObsoletedInVersion { get; set; }

        protected abstract bool CreateScript(IDB transaction, string companyID);

        public abstract bool DropScript(IDB transaction, string companyID);

        protected string GetScriptName(string companyID) {
            return string.Format(m_name, companyID);
        }

        /// <summary>
        /// Reads the whole file and puts the company id in place of {0}; any other literal braces
        /// in the file must be doubled, or string.Format throws a FormatException.
        /// </summary>
        protected string ReadScript(string file, string companyID) {
            return string.Format(File.ReadAllText(file), companyID);
        }

        /// <summary>
        /// Drop runs first, and create runs only if the drop succeeded; a failed drop returns false
        /// with nothing created.
        /// </summary>
        public bool CreateOrUpdateScript(IDB transaction, string companyID) {
            bool result = DropScript(transaction, companyID);
            if (result) result = CreateScript(transaction, companyID);
            return result;
        }
    }
}
