using SqlExecNet.Properties;
using System.Windows;

namespace SqlExecNet.Model.CL
{
    /// <summary>
    /// Each box is owned by the given window, so it stays modal to that window.
    /// </summary>
    abstract class Messages
    {
        /// <summary>
        /// Mostra uma mensagem de erro, com o Window parent.
        /// </summary>
        /// <param name="message">Mensagem a ser mostrada.</param>
        /// <param name="parent">Obtém o System.Windows.Window que é o proprietário da caixa de mensagem.</param>
        internal static void ShowError(string message, Window parent)
        {
            // Hand shows the stop or error icon.
            MessageBox.Show(parent, message, Resources.TitleError, MessageBoxButton.OK, MessageBoxImage.Hand);
        }

        /// <summary>
        /// Mostra uma mensagem de info, com o Window parent.
        /// </summary>
        /// <param name="message">Mensagem a ser mostrada.</param>
        /// <param name="parent">Obtém o System.Windows.Window que é o proprietário da caixa de mensagem.</param>
        internal static void ShowInfo(string message, Window parent)
        {
            // Asterisk shows the information icon.
            MessageBox.Show(parent, message, Resources.TitleInfo, MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }

        /// <summary>
        /// Mostra uma mensagem de confirmar, com o Window parent.
        /// </summary>
        /// <param name="message">Mensagem a ser mostrada.</param>
        /// <param name="parent">Obtém o System.Windows.Window que é o proprietário da caixa de mensagem.</param>
        /// <returns>Retorna o resultado de MessageBox.Show().</returns>
        internal static MessageBoxResult ShowConfirm(string message, Window parent)
        {
            // The caller must compare the result to MessageBoxResult.Yes.
            return MessageBox.Show(parent, message, Resources.TitleConfirm, MessageBoxButton.YesNo, MessageBoxImage.Question);
        }
    }
}
