using System.Windows;
using SqlExecNet.Model;

namespace SqlExecNet
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Initialize must run on the UI thread before any DispatcherHelper use; the static
        /// constructor runs it before startup.
        /// </summary>
        static App()
        {
            GalaSoft.MvvmLight.Threading.DispatcherHelper.Initialize();
        }
    }
}
