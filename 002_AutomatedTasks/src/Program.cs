using BD;
using System;
using System.Collections.Specialized;
using System.Configuration;

namespace AutomatedTasks
{
    /// <summary>
    /// Starts the automated report service on the database of App.config and stops it when a line
    /// is read or input ends.
    /// </summary>
    public static class Program
    {
        // Id of the database in NSIDBProvider's list.
        private const string DATABASE_ID = "AutomatedTasks";

        public static void Main()
        {
            RegisterDatabase();

            AutomatedReportCore core = new AutomatedReportCore(new AutomatedTasksDbManager());
            core.RunTasks();
            Console.WriteLine("Automated report service started; press Enter to stop.");

            Console.ReadLine();
            core.StopTasks();
            Console.WriteLine("Automated report service stopped.");
        }

        /// <summary>
        /// Registers the database of the settings file with NSIDBProvider.
        /// </summary>
        public static void RegisterDatabase()
        {
            NameValueCollection appSettings = ConfigurationManager.AppSettings;
            NSIDBProvider.AddNSIDBConfig(new DbSettings
            {
                Id = DATABASE_ID,
                DbServerType = (ServerType)Enum.Parse(typeof(ServerType), appSettings["DbServerType"], true),
                ServerAddress = appSettings["ServerAddress"],
                Database = appSettings["Database"],
                User = appSettings["User"],
                Password = appSettings["Password"],
            });
        }
    }
}
