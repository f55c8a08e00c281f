using Microsoft.VisualBasic.ApplicationServices;
using System;
using System.IO;

namespace SqlExecNet.Model.CL
{
    /// <summary>
    /// Classe para salvar os erros apresentados na aplicação.
    /// </summary>
    public abstract class Log
    {
        /// <summary>
        /// Caminho do arquivo onde serão salvos os erros.
        /// </summary>
        private static readonly string FILE_PATH = Path.Combine(Directory.GetCurrentDirectory(), new ApplicationBase().Info.ProductName);

        /// <summary>
        /// Grava uma mensagem no log.
        /// </summary>
        /// <param name="source">Origem do erro.</param>
        /// <param name="message">Descrição do erro.</param>
        public static void Write(string source, string message)
        {
            try
            {
                // One entry a line.
                File.AppendAllText(FILE_PATH, string.Format("{0} - {1}", source, message) + Environment.NewLine);
            }
            catch // Evitando lançar uma exceção por conta da escrita em arquivo. Conflitos de acesso.
            {
            }
        }
    }
}
