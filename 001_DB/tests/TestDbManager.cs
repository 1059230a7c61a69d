using System.Collections.Generic;
using BD;
using DB.Clases;

namespace DB.Tests
{
    /// <summary>
    /// A table of the test's own, described by its columns.
    /// </summary>
    internal class TestTable : DbTable
    {
        private readonly DbGroup m_group;

        public TestTable(string name, DbGroup group, params DBColumn[] columns)
        {
            m_tableName = name;
            m_group = group;
            m_columns = new List<DBColumn>(columns);
        }

        public override DbGroup DatabaseGroup => m_group;

        public TestTable Named(params DBTableName[] names)
        {
            m_tableNames = names;
            return this;
        }

        public TestTable ObsoleteIn(double version)
        {
            m_IsObsolete = true;
            m_ObsoletedInVersion = version;
            return this;
        }
    }

    /// <summary>
    /// A program's schema manager at version 1.10: EMPLEADOS gains Telefono and loses Fax,
    /// DEPTOS is renamed DEPARTAMENTOS, CENTROS is new and VIEJA is dropped. PARAMETROS is a system
    /// table that gains Valor.
    /// </summary>
    public class TestDbManager : DbManagerBase
    {
        public static DBColumn Column(string name, double version, bool key = false)
        {
            return new DBColumn(name, DbType.Text, 10, version) { IsPrimaryKey = key };
        }

        protected override void AddTables1_0()
        {
            m_systemTables.Add(new TestTable("EMPRESAS", DbGroup.System, Column("Codigo", 1.00, true), Column("UltimaVersion", 1.00)));
            m_systemTables.Add(new TestTable("PARAMETROS", DbGroup.System, Column("Clave", 1.00, true), Column("Valor", 1.10)));

            DBColumn fax = Column("Fax", 1.00);
            fax.IsObsolete = true;
            fax.ObsoletedInVersion = 1.10;
            m_tables.Add(new TestTable("EMPLEADOS", DbGroup.Employees, Column("Codigo", 1.00, true), Column("Nombre", 1.00), Column("Telefono", 1.10), fax));
            m_tables.Add(new TestTable("DEPARTAMENTOS", DbGroup.Department, Column("Codigo", 1.00), Column("Nombre", 1.00))
                .Named(new DBTableName("DEPTOS", 1.00), new DBTableName("DEPARTAMENTOS", 1.10)));
            m_tables.Add(new TestTable("CENTROS", DbGroup.Centre, Column("Codigo", 1.10, true)));
            m_tables.Add(new TestTable("VIEJA", DbGroup.Logs, Column("Codigo", 1.00)).ObsoleteIn(1.10));
        }
    }

    /// <summary>
    /// A procedure (or, with a view, a script) of the test's own: "{0}" in its name takes the
    /// company.
    /// </summary>
    internal class TestProcedure : DBStoredProcedure
    {
        public TestProcedure(string name, double version, bool isObsolete = false, double obsoletedInVersion = 0) : base(name, version, isObsolete, obsoletedInVersion)
        {
        }

        protected override bool CreateStoredProcedure(IDB transaction, string companyID)
        {
            return transaction.TransactionalNonQuery("CREATE PROCEDURE " + GetProcedureName(companyID) + "() LANGUAGE SQL AS $$ SELECT 1 $$");
        }

        public override bool DropStoredProcedure(IDB transaction, string companyID)
        {
            return transaction.TransactionalNonQuery("DROP PROCEDURE IF EXISTS " + GetProcedureName(companyID));
        }
    }

    internal class TestView : DBScript
    {
        public TestView(string name, double version) : base(name, version, false)
        {
        }

        protected override bool CreateScript(IDB transaction, string companyID)
        {
            return transaction.TransactionalNonQuery("CREATE VIEW " + GetScriptName(companyID) + " AS SELECT 1 AS Uno");
        }

        public override bool DropScript(IDB transaction, string companyID)
        {
            return transaction.TransactionalNonQuery("DROP VIEW IF EXISTS " + GetScriptName(companyID));
        }
    }

    internal class TestProcedureFactory : DBStoredProcedureFactory
    {
        private readonly IStoredProcedure m_procedure;

        public TestProcedureFactory(IStoredProcedure procedure)
        {
            m_procedure = procedure;
        }

        protected override IStoredProcedure CreatePostgreSQL() => m_procedure;

        protected override IStoredProcedure CreateSQLServer() => m_procedure;
    }

    internal class TestScriptFactory : DBScriptFactory
    {
        protected override IScript CreatePostgreSQL() => new TestView("V_EMPLEADOS{0}", 1.10);
    }

    /// <summary>
    /// The manager with procedures and scripts, which only SQL Server and PostgreSQL have:
    /// PR_ALTA is refreshed in 1.10 and PR_VIEJO dropped; the view V_EMPLEADOS comes in 1.10.
    /// </summary>
    internal class TestDbManagerWithProcedures : TestDbManager
    {
        protected override void AddStoredProcedures()
        {
            m_storedProcedureFactories.Add(new TestProcedureFactory(new TestProcedure("PR_ALTA{0}", 1.10)));
            m_storedProcedureFactories.Add(new TestProcedureFactory(new TestProcedure("PR_VIEJO{0}", 1.00, true, 1.10)));
        }

        protected override void AddScripts()
        {
            m_scriptFactories.Add(new TestScriptFactory());
        }
    }

    /// <summary>
    /// A program's schema manager at version 2.0, with the view that only PostgreSQL has: in 1.3
    /// the key of MOVIMIENTOSDEALMACENDIARIOS gains Linea, STOCK's Cantidad turns from text into a
    /// number; in 2.0 STOCK's Texto is renamed Descripcion.
    /// </summary>
    public class UpgradeDbManager : DbManagerBase
    {
        protected override void AddTables1_0()
        {
            m_systemTables.Add(new TestTable("EMPRESAS", DbGroup.System, TestDbManager.Column("Codigo", 1.00, true), TestDbManager.Column("UltimaVersion", 1.00)));

            m_tables.Add(new TestTable("MOVIMIENTOSDEALMACENDIARIOS", DbGroup.Employees, TestDbManager.Column("Pedido", 1.0, true), TestDbManager.Column("Linea", 1.3, true), TestDbManager.Column("Texto", 1.0)));

            DBColumn text = TestDbManager.Column("Cantidad", 1.0);
            text.IsObsolete = true;
            text.ObsoletedInVersion = 1.3;
            DBColumn oldName = TestDbManager.Column("Texto", 1.0);
            oldName.IsObsolete = true;
            oldName.ObsoletedInVersion = 2.0;
            m_tables.Add(new TestTable("STOCK", DbGroup.Department, TestDbManager.Column("Codigo", 1.0, true), text, oldName,
                new DBColumn("Cantidad", DbType.Int, 0, 1.3) { SubtitutedField = "Cantidad", SubtitutedTable = "STOCK" },
                new DBColumn("Descripcion", DbType.Text, 10, 2.0) { SubtitutedField = "Texto", SubtitutedTable = "STOCK" }));
        }

        protected override void AddScripts()
        {
            m_scriptFactories.Add(new TestScriptFactory());
        }
    }

    /// <summary>
    /// The same manager with UBICACIONES, whose index IX_UBICACION gains Pasillo in 1.3.
    /// </summary>
    public class IndexUpgradeDbManager : UpgradeDbManager
    {
        protected override void AddTables1_0()
        {
            base.AddTables1_0();
            m_tables.Add(new TestTable("UBICACIONES", DbGroup.Centre,
                new DBColumn("Almacen", DbType.Text, 10, 1.0) { Indexes = new List<string> { "IX_UBICACION" } },
                new DBColumn("Pasillo", DbType.Text, 10, 1.3) { Indexes = new List<string> { "IX_UBICACION" } }));
        }
    }
}
