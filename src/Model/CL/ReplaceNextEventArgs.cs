using System.Windows;

namespace SqlExecNet.Model.CL
{
    /// <summary>
    /// Evento para a troca de termos.
    /// </summary>
    public class ReplaceNextEventArgs : RoutedEventArgs
    {
        /// <summary>
        /// Termo a ser buscado.
        /// </summary>
        private readonly string m_toFind;

        /// <summary>
        /// Termo para mudança.
        /// </summary>
        private readonly string m_replaceWith;

        /// <summary>
        /// Mudar todos os termos?
        /// </summary>
        private readonly bool m_replaceAll;

        /// <summary>
        /// Construtor específico.
        /// </summary>
        /// <param name="routedEvent">O evento de roteamento associado com esta classe RoutedEventArgs.</param>
        /// <param name="toFind">Termo que será procurado.</param>
        /// <param name="replaceWith">Termo para mudança.</param>
        /// <param name="replaceAll">Mudar todos os termos?</param>
        public ReplaceNextEventArgs(RoutedEvent routedEvent, string toFind, string replaceWith, bool replaceAll)
            : base(routedEvent)
        {
            // The values are fixed at construction; a replace-all and a single replace differ only
            // by the flag.
            this.m_toFind = toFind;
            this.m_replaceWith = replaceWith;
            this.m_replaceAll = replaceAll;
        }

        /// <summary>
        /// Termo a ser buscado.
        /// </summary>
        public string ToFind
        {
            get { return this.m_toFind; }
        }
        
        /// <summary>
        /// Termo para mudança.
        /// </summary>
        public string ReplaceWith
        {
            get { return this.m_replaceWith; }
        }

        /// <summary>
        /// Mudar todos os termos?
        /// </summary>
        public bool ReplaceAll
        {
            get { return this.m_replaceAll; }
        }
    }
}
