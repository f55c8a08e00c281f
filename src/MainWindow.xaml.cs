/*
 * Sets the window title from the assembly's product name and version, and releases view models
 * through ViewModelLocator.Cleanup on closing. It also keeps the tab control's new-item
 * placeholder from staying selected.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.VisualBasic.ApplicationServices;
using SqlExecNet.ViewModel;

namespace SqlExecNet
{
    /// <summary>
    /// MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            Closing += (s, e) => ViewModelLocator.Cleanup();

            ApplicationBase _app = new Microsoft.VisualBasic.ApplicationServices.ApplicationBase();
            this.Title = _app.Info.ProductName + " v." + _app.Info.Version.ToString();
        }

        private void TabMain_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selecting the new-item placeholder switches back to the tab that was selected
            // before.
            if (e.AddedItems.Count > 0 && e.AddedItems[0] == CollectionView.NewItemPlaceholder && e.RemovedItems.Count > 0)
                TabMain.SelectedItem = e.RemovedItems[0];
        }
    }
}
