using System.Windows;

namespace SqlExecNet.Model.CL
{
    /// <summary>
    /// Evento para a continuação da busca.
    /// </summary>
    public class FindNextEventArgs : RoutedEventArgs
    {
        /// <summary>
        /// Termo a ser buscado.
        /// </summary>
        private readonly string m_toFind;

        /// <summary>
        /// Construtor específico.
        /// </summary>
        /// <param name="routedEvent">O evento de roteamento associado com esta classe RoutedEventArgs.</param>
        /// <param name="toFind">Termo que será procurado.</param>
        public FindNextEventArgs(RoutedEvent routedEvent, string toFind)
            : base(routedEvent)
        {
            // Kept so a later find-next can resume the search with the same term.
            this.m_toFind = toFind;
        }

        /// <summary>
        /// Termo a ser buscado.
        /// </summary>
        public string ToFind
        {
            get { return this.m_toFind; }
        }
    }
}
