using BD;
using System.Collections.Generic;

namespace AutomatedTasks
{
    /// <summary>
    /// System table of the companies, with the schema version each one has reached
    /// </summary>
    public class EmpresasTable : DbTable
    {
        public EmpresasTable()
        {
            m_tableName = "EMPRESAS";
            m_columns = new List<DBColumn>();
            AddColumn(new DBColumn("Codigo", DbType.Text, 10, 1.00) { IsPrimaryKey = true });
            AddColumn(new DBColumn("UltimaVersion", DbType.Text, 10, 1.00));
        }

        public override DbGroup DatabaseGroup => DbGroup.System;
    }
}
