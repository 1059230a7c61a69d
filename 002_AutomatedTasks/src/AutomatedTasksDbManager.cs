using BD;

namespace AutomatedTasks
{
    /// <summary>
    /// Schema manager of the automated report service: the tables it reads
    /// </summary>
    public class AutomatedTasksDbManager : DbManagerBase
    {
        protected override void AddTables1_0()
        {
            m_systemTables.Add(new EmpresasTable());
            m_tables.Add(new ConfiguracionTable());
            m_tables.Add(new InformesAutomaticosTable());
        }
    }
}
