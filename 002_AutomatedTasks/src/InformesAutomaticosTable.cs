using BD;
using System.Collections.Generic;

namespace AutomatedTasks
{
    /// <summary>
    /// Company table of the automated reports: each is sent every day at its Hora (HH:mm) to its
    /// Destinatarios (separated by ';' or ','), with the rows of its Consulta as a CSV attachment
    /// </summary>
    public class InformesAutomaticosTable : DbTable
    {
        public InformesAutomaticosTable()
        {
            m_tableName = "INFORMESAUTOMATICOS";
            m_columns = new List<DBColumn>();
            AddColumn(new DBColumn("Codigo", DbType.Text, 10, 1.00) { IsPrimaryKey = true });
            AddColumn(new DBColumn("Asunto", DbType.Text, 100, 1.00));
            AddColumn(new DBColumn("Destinatarios", DbType.LongText, 0, 1.00));
            AddColumn(new DBColumn("Hora", DbType.Text, 5, 1.00));
            AddColumn(new DBColumn("Consulta", DbType.LongText, 0, 1.00));
        }

        public override DbGroup DatabaseGroup => DbGroup.ReportTemplates;
    }
}
