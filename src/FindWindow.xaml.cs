/*
 * Gathers search input only. Find, Replace and Replace All each raise a routed event carrying the
 * search text, the replacement and a replace-all flag, and whoever subscribes does the searching
 * and replacing. F3 in the window, Enter in the search box and PerformFindNext all go through the
 * Find button's click, so they behave alike.
 */
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight.Ioc;
using SqlExecNet.Model;
using SqlExecNet.Model.CL;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace SqlExecNet
{
    /// <summary>
    /// Interaction logic for FindWindow.xaml
    /// </summary>
    public partial class FindWindow : Window
    {
        public static readonly RoutedEvent FindNextEvent = EventManager.RegisterRoutedEvent("FindNext", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(FindWindow));
        public event RoutedEventHandler FindNext
        {
            add { AddHandler(FindNextEvent, value); }
            remove { RemoveHandler(FindNextEvent, value); }
        }

        public static readonly RoutedEvent ReplaceNextEvent = EventManager.RegisterRoutedEvent("ReplaceNext", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(FindWindow));
        public event RoutedEventHandler ReplaceNext
        {
            add { AddHandler(ReplaceNextEvent, value); }
            remove { RemoveHandler(ReplaceNextEvent, value); }
        }

        public FindWindow()
        {
            InitializeComponent();
            // The title comes from the resource file.
            Title = Properties.Resources.TitleFindReplace;
        }

        public FindWindow(string textToSearch) : this()
        {
            // The parameterless constructor runs first; then the given text, such as the editor's
            // selection, seeds the search box.
            txtFind.Text = textToSearch;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Focus goes to the search box so typing starts there.
            txtFind.Focus();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.F3:
                    btnFind.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    break;
            }
        }

        private void btnFind_Click(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new FindNextEventArgs(FindNextEvent, txtFind.Text));
        }

        private void btnReplace_Click(object sender, RoutedEventArgs e)
        {
            // False marks a single replace; btnReplaceAll_Click passes true to replace every
            // occurrence.
            RaiseEvent(new ReplaceNextEventArgs(ReplaceNextEvent, txtFind.Text, txtReplace.Text, false));
        }

        private void btnReplaceAll_Click(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new ReplaceNextEventArgs(ReplaceNextEvent, txtFind.Text, txtReplace.Text, true));
        }

        private void txtFind_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
                btnFind.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        }

        public void PerformFindNext()
        {
            // Lets the owning editor repeat the search on F3 without focusing this window.
            btnFind.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        }
    }
}
