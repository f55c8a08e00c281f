/*
 * Drives the main window: it reads a welcome title from the injected data service and keeps the
 * list of open tabs. It starts with one unconnected tab, adds tabs through AddNewTabCommand, and
 * closes them through CloseTabCommand, which disposes the closed tab's database manager. The tab
 * list's default collection view shows a new-item placeholder at the end, which TemplateSelector
 * renders as the add button.
 */
using System.Collections.ObjectModel;
using GalaSoft.MvvmLight;
using SqlExecNet.Model;
using System.Windows.Data;
using System.ComponentModel;
using GalaSoft.MvvmLight.CommandWpf;
using SqlExecNet.Properties;

namespace SqlExecNet.ViewModel
{
    public class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// The <see cref="WelcomeTitle" /> property's name.
        /// </summary>
        public const string WelcomeTitlePropertyName = "WelcomeTitle";

        private readonly IDataService _dataService;
        // item list
        private ObservableCollection<TabItem> _tabItems;

        /// <summary>
        /// Initializes a new instance of the MainViewModel class.
        /// </summary>
        /// <param name="dataService"></param>
        public MainViewModel(IDataService dataService)
        {
            _dataService = dataService;
            // The error branch returns early, so WelcomeTitle keeps its empty default when the
            // service reports a failure.
            _dataService.GetData(
                (item, error) =>
                {
                    if (error != null)
                    {
                        return;
                    }

                    WelcomeTitle = item.Title;
                });

            // initialize list
            TabItems = new ObservableCollection<TabItem>();
            {
                // add "New" button at the end
                ((IEditableCollectionView)CollectionViewSource.GetDefaultView(_tabItems)).NewItemPlaceholderPosition = NewItemPlaceholderPosition.AtEnd;

                TabItems.Add(new TabItem { Header = Resources.TitleNoConnection, Content = new CtrlDatabaseManager() });
            }
        }

        private string _welcomeTitle = string.Empty;

        /// <summary>
        /// Gets the WelcomeTitle property.
        /// Changes to that property's value raise the PropertyChanged event.
        /// </summary>
        public string WelcomeTitle
        {
            get { return _welcomeTitle; }
            set { Set(ref _welcomeTitle, value, false, WelcomeTitlePropertyName); }
        }

        public ObservableCollection<TabItem> TabItems
        {
            get { return _tabItems; }
            set
            {
                // Assigning the same collection again does nothing, and the setter raises no
                // change notification.
                if (_tabItems == value)
                    return;
                _tabItems = value;
            }
        }

        // add button command
        private RelayCommand _addNewTabCommand;
        public RelayCommand AddNewTabCommand
        {
            get
            {
                // The command is created on first read and reused afterwards.
                return _addNewTabCommand ??
                       (_addNewTabCommand = new RelayCommand(() =>
                       {
                           TabItem item = new TabItem { Header = Resources.TitleNoConnection, Content = new CtrlDatabaseManager() };
                           TabItems.Add(item);
                       }));
            }
        }

        // close button "X"
        private RelayCommand<TabItem> _closeTabCommand;
        public RelayCommand<TabItem> CloseTabCommand
        {
            get
            {
                return _closeTabCommand ??
                       (_closeTabCommand = new RelayCommand<TabItem>((t) =>
                       {
                           // The last remaining tab is never closed: with two tabs, closing one
                           // disposes its content and leaves one, and with one tab the command
                           // does nothing.
                           if (TabItems.Count > 1)
                           {
                               if (t != null && t.Content != null)
                                   t.Content.Dispose();
                               TabItems.Remove(t);
                           }
                       }));
            }
        }
    }
}
