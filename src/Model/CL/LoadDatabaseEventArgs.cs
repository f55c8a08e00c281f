using SqlExecNet.Model.DL;
using System.Windows;

namespace SqlExecNet.Model.CL
{
    /// <summary>
    /// Evento para a exploração de uma base de dados.
    /// </summary>
    public class LoadDatabaseEventArgs : RoutedEventArgs
    {
        /// <summary>
        /// Dados da conexão.
        /// </summary>
        private readonly ConnectionData m_connectionData;

        /// <summary>
        /// Construtor específico.
        /// </summary>
        /// <param name="routedEvent">O evento de roteamento associado com esta classe RoutedEventArgs.</param>
        /// <param name="connectionData">Dados da conexão.</param>
        public LoadDatabaseEventArgs(RoutedEvent routedEvent, ConnectionData connectionData)
            : base(routedEvent)
        {
            // Carries the connection for the database that the handler should explore.
            m_connectionData = connectionData;
        }

        /// <summary>
        /// Dados da conexão.
        /// </summary>
        public ConnectionData ConnectionData
        {
            get { return this.m_connectionData; }
        }
    }
}
