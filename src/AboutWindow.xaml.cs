/*
 * Fills the About dialog when it is built: the product name and version from the application's
 * assembly info, the credits HTML and the changelog from resources packed into the application,
 * and the license text from a file next to the executable. The link handler opens the project page
 * outside the window.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Navigation;

namespace SqlExecNet
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();

            var app = new Microsoft.VisualBasic.ApplicationServices.ApplicationBase();
            lblProductInfo.Content = app.Info.ProductName + " v." + app.Info.Version.ToString();

            var resourceInfo = Application.GetResourceStream(new Uri(@"pack://application:,,,/Resources/credits.html"));
            wbrCredits.NavigateToString(new StreamReader(resourceInfo.Stream).ReadToEnd());

            resourceInfo = Application.GetResourceStream(new Uri(@"pack://application:,,,/Resources/changelog.txt"));
            txtChangelog.Text = new StreamReader(resourceInfo.Stream).ReadToEnd();

            // Read from the program's own folder, where license.txt is shipped, whatever the
            // current working directory is.
            txtLicense.Text = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "license.txt"));
        }

        private void lnkProjectHomePage_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Passes the link's URI to a new process start; setting Handled stops WPF from also
            // trying to navigate the window to it.
            Process.Start(new ProcessStartInfo(((Hyperlink) sender).NavigateUri.ToString()));
            e.Handled = true;
        }
    }
}
