using System.Collections.Generic;

namespace SqlExecNet.Model.CL
{
    /// <summary>
    /// A shared static list, which every editor sees.
    /// </summary>
    abstract class IntelliSense
    {
        /// <summary>
        /// Itens que serão adicionados ao Auto-complemento do texto Scintilla.
        /// </summary>
        public static List<string> Items = new List<string>();
    }
}
