using System;
using System.IO;
using BD;
using Xunit;

// The layer's IDB facade and its error are static: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DB.Tests
{
    /// <summary>
    /// The databases the tests run on: the servers that .ci/run starts on this machine, and a
    /// SQLite file of the test's own.
    /// </summary>
    internal static class Engines
    {
        public static DbSettings Settings(ServerType serverType)
        {
            DbSettings settings = new DbSettings
            {
                Id = serverType.ToString(),
                DbServerType = serverType,
                CompanyId = "01",
                ServerAddress = "127.0.0.1",
                Database = "backend",
                User = "backend",
                Password = "backend",
            };

            if (serverType == ServerType.SQLite)
            {
                settings.Database = Path.Combine(Path.GetTempPath(), "backend-test-" + Guid.NewGuid().ToString("N") + ".db");
                File.WriteAllBytes(settings.Database, new byte[0]);
            }

            return settings;
        }

        /// <summary>
        /// Registers the engine's database as the only one, the one IDB works on.
        /// </summary>
        public static DbSettings Use(ServerType serverType)
        {
            foreach (DbSettings registered in NSIDBProvider.DbSettings)
            {
                NSIDBProvider.DeleteNSIDB(registered.Id);
            }

            DbSettings settings = Settings(serverType);
            NSIDBProvider.AddNSIDBConfig(settings);
            return settings;
        }

        /// <summary>
        /// A table name no other test uses
        /// </summary>
        public static string NewTableName(string prefix)
        {
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpper();
        }
    }
}
