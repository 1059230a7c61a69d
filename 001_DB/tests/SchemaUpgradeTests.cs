/*
 * Builds a company at version 1.0 in the constructor, using an UpgradeDbManager or its
 * IndexUpgradeDbManager variant, after creating the system tables and stamping the company
 * "1.000". Upgrade runs the synchronous upgrade and checks the company now reads "2.000"; each
 * engine class then asserts one effect of that upgrade. Dispose deletes the company row and drops
 * its scripts and tables in one transaction, without checking results.
 */
using System;
using BD;
using Xunit;

namespace DB.Tests
{
    /// <summary>
    /// A company made at version 1.0 by the program's own manager, then upgraded to its 2.0.
    /// </summary>
    public abstract class SchemaUpgradeTests : IDisposable
    {
        protected readonly UpgradeDbManager m_manager;
        /// <summary>
        /// "U" plus five hex characters, appended to each table name.
        /// </summary>
        protected readonly string m_company = Engines.NewTableName("U").Substring(0, 6);

        protected SchemaUpgradeTests(ServerType serverType, UpgradeDbManager manager)
        {
            m_manager = manager;
            Engines.Use(serverType);
            Assert.True(m_manager.CreateSystemTables(), IDB.Err.Description);
            Assert.True(IDB.Save("EMPRESAS", new[] { "Codigo", "UltimaVersion" }, new[] { m_company, "1.000" }), IDB.Err.Description);
            IDB transaction = IDB.Create();
            Assert.True(m_manager.CreateTablesFromVersion(m_company, transaction, 1.0), IDB.Err.Description);
            Assert.True(transaction.CommitTransaction(), IDB.Err.Description);
        }

        public void Dispose()
        {
            IDB.NonQuery("DELETE FROM EMPRESAS WHERE Codigo = '" + m_company + "'");
            IDB transaction = IDB.Create();
            m_manager.DropScripts(m_company, transaction);
            m_manager.DropTables(m_company, transaction);
            transaction.CommitTransaction();
        }

        protected void Upgrade()
        {
            // The synchronous call finishes before returning, so no events or waits are needed.
            Assert.True(m_manager.UpdateVersionSynchronous(m_company, 1.0), IDB.Err.Description);
            using (IDB idb = IDB.Create("SELECT UltimaVersion FROM EMPRESAS WHERE Codigo = '" + m_company + "'"))
            {
                Assert.True(idb.Read());
                Assert.Equal("2.000", idb.GetString("UltimaVersion"));
            }
        }
    }

    public class PostgreSqlSchemaUpgradeTests : SchemaUpgradeTests
    {
        public PostgreSqlSchemaUpgradeTests() : base(ServerType.PostgreSQL, new UpgradeDbManager())
        {
        }

        [Fact]
        public void AKeyThatGainsAColumnIsRebuiltOnALongTableName()
        {
            Upgrade();

            // A long table name plus the company code; after the rebuild, (P1, L1) and (P1, L2)
            // both save, but a second (P1, L1) is refused, so the key covers both columns.
            string table = "MOVIMIENTOSDEALMACENDIARIOS" + m_company;
            Assert.True(IDB.Save(table, new[] { "Pedido", "Linea" }, new[] { "P1", "L1" }), IDB.Err.Description);
            Assert.True(IDB.Save(table, new[] { "Pedido", "Linea" }, new[] { "P1", "L2" }), IDB.Err.Description);
            Assert.False(IDB.Save(table, new[] { "Pedido", "Linea" }, new[] { "P1", "L1" }));
        }

        [Fact]
        public void RetypedAndRenamedColumnsKeepTheirValues()
        {
            // Saved before the upgrade; afterwards Cantidad + 1 gives 43, so the value was kept as
            // a number, and "caja" is found under Descripcion.
            Assert.True(IDB.Save("STOCK" + m_company, new[] { "Codigo", "Cantidad", "Texto" }, new[] { "S1", "42", "caja" }), IDB.Err.Description);

            Upgrade();

            Assert.Equal(43, NSIDBProvider.GetNSIDB(ServerType.PostgreSQL.ToString()).Scalar("SELECT Cantidad + 1 FROM STOCK" + m_company));
            Assert.Equal(1, NSIDBProvider.GetNSIDB(ServerType.PostgreSQL.ToString()).Scalar("SELECT COUNT(*) FROM STOCK" + m_company + " WHERE Descripcion = 'caja'"));
        }
    }

    public class PostgreSqlIndexCreationTests : SchemaUpgradeTests
    {
        public PostgreSqlIndexCreationTests() : base(ServerType.PostgreSQL, new IndexUpgradeDbManager())
        {
        }

        [Fact]
        public void AnIndexIsCreatedWithTheColumnsOfTheOlderVersion()
        {
            // Checked right after the constructor, so the index exists at the 1.0 layout; its name
            // is looked up in lower case.
            Assert.Equal(1, NSIDBProvider.GetNSIDB(ServerType.PostgreSQL.ToString()).Scalar("SELECT COUNT(*) FROM pg_indexes WHERE indexname = '" + ("IX_UBICACION" + m_company).ToLower() + "'"));
        }
    }

    public class MariaDbSchemaUpgradeTests : SchemaUpgradeTests
    {
        public MariaDbSchemaUpgradeTests() : base(ServerType.MySql, new UpgradeDbManager())
        {
        }

        [Fact]
        public void AScriptFactoryWithNoScriptForTheEngineIsSkipped()
        {
            // Passes when Upgrade's own assertions hold on MariaDB.
            Upgrade();
        }
    }
}
