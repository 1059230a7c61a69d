using BD;
using System.Collections.Generic;

namespace AutomatedTasks
{
    /// <summary>
    /// Company table of settings, one key and value per row (the mail server's ServidorCorreo,
    /// PuertoCorreo and RemitenteCorreo among them)
    /// </summary>
    public class ConfiguracionTable : DbTable
    {
        public ConfiguracionTable()
        {
            m_tableName = "CONFIGURACION";
            m_columns = new List<DBColumn>();
            AddColumn(new DBColumn("Clave", DbType.Text, 50, 1.00) { IsPrimaryKey = true });
            AddColumn(new DBColumn("Valor", DbType.Text, 100, 1.00));
        }

        public override DbGroup DatabaseGroup => DbGroup.Settings;
    }
}
