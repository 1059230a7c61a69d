using AutomatedTasks;
using System;
using System.Globalization;

namespace BD.Example
{
    /// <summary>
    /// Prepares the service's database: creates the system tables, adds each company code given on
    /// the command line to EMPRESAS with its tables, upgrades every company and prints each step.
    /// </summary>
    public static class Example
    {
        public static void Main(string[] args)
        {
            AutomatedTasks.Program.RegisterDatabase();
            AutomatedTasksDbManager manager = new AutomatedTasksDbManager();

            Console.WriteLine("CreateSystemTables: " + Result(manager.CreateSystemTables()));

            foreach (string company in args)
            {
                // EMPRESAS refuses a code it already has.
                if (!IDB.Save("EMPRESAS", new string[] { "Codigo", "UltimaVersion" }, new string[] { company, manager.LastVersionString.PadRight(5, '0') }))
                {
                    Console.WriteLine("Company " + company + ": " + Result(false));
                    continue;
                }

                IDB transaction = IDB.Create();
                bool created = manager.CreateTables(company, transaction) && transaction.CommitTransaction();
                if (!created)
                {
                    transaction.RollbackTransaction();
                }

                Console.WriteLine("Company " + company + ", CreateTables: " + Result(created));
            }

            Console.WriteLine("UpdateDatabase: " + Result(manager.UpdateDatabase()));
            Console.WriteLine("CurrentVersion: " + manager.CurrentVersion.ToString("0.00", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// "ok", or the layer's error of the failed step
        /// </summary>
        private static string Result(bool success)
        {
            return success ? "ok" : "failed: " + IDB.Err.Description;
        }
    }
}
