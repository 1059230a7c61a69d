using System.Collections.Generic;
using BD;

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
    internal class TestDbManager : DbManagerBase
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
}
