using SqlExecNet.Model.DL;
using System.Windows;

namespace SqlExecNet.Model.CL
{
    /// <summary>
    /// Evento para a execução de SQLs.
    /// </summary>
    public class ExecuteSQLEventArgs : RoutedEventArgs
    {
        /// <summary>
        /// SQL para a execução.
        /// </summary>
        private readonly string[] m_sql;

        /// <summary>
        /// Construtor específico.
        /// </summary>
        public ExecuteSQLEventArgs(RoutedEvent routedEvent, string[] sql)
            : base(routedEvent)
        {
            // The array is kept as passed; it is not copied.
            this.m_sql = sql;
        }

        /// <summary>
        /// SQL para execução.
        /// </summary>
        public string[] SQL
        {
            get { return this.m_sql; }
        }
    }
}
