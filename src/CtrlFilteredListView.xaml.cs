/*
 * Wraps a titled list with a filter box. Items are added as CustomListViewItem entries, and typing
 * in the filter hides items whose text lacks the filter as a case-insensitive substring. Selection
 * changes are re-raised as this control's own bubbling SelectionChanged event.
 */
using SqlExecNet.Model;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SqlExecNet
{
    /// <summary>
    /// Interaction logic for CtrlFilteredListView.xaml
    /// </summary>
    public partial class CtrlFilteredListView : UserControl
    {
        public static readonly RoutedEvent SelectionChangedEvent = EventManager.RegisterRoutedEvent("SelectionChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(CtrlFilteredListView));
        public event RoutedEventHandler SelectionChanged
        {
            add { AddHandler(SelectionChangedEvent, value); }
            remove { RemoveHandler(SelectionChangedEvent, value); }
        }

        public CtrlFilteredListView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Hides the inherited ContextMenu, so a menu given to this control is shown on the list
        /// only.
        /// </summary>
        public new ContextMenu ContextMenu
        {
            get { return lvwItems.ContextMenu; }
            set { lvwItems.ContextMenu = value; }
        }

        public string SelectedItemText
        {
            get
            {
                // With nothing selected this returns null rather than throwing.
                if (lvwItems.SelectedValue != null)
                    return (lvwItems.SelectedValue as CustomListViewItem).Text;
                else
                    return null;
            }
        }

        public object SelectedItem { get { return lvwItems.SelectedItem; } }

        public ItemCollection Items
        {
            get { return lvwItems.Items; }
            set { lvwItems.ItemsSource = value; }
        }

        public string Title
        {
            get { return (string)lblTitle.Content; }
            set { lblTitle.Content = value; }
        }

        public void AddItem(string text, VisualBrush bitmap, string datatype)
        {
            lvwItems.Items.Add(new CustomListViewItem(text, bitmap, datatype));
        }

        public void AddItem(string text, VisualBrush bitmap)
        {
            AddItem(text, bitmap, String.Empty);
        }

        private bool ListContains(object obj)
        {
            // The filter is trimmed and both sides are upper-cased, so " cust " keeps "Customers".
            // An empty filter keeps every item, since any string contains the empty string.
            return (obj as CustomListViewItem).Text.ToUpper().Contains(txtFilter.Text.Trim().ToUpper());
        }

        private void lvwItems_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Re-raising under SelectionChangedEvent lets ancestors handle the list's selection
            // with this control as the source, carrying the same removed and added items.
            RaiseEvent(new SelectionChangedEventArgs(SelectionChangedEvent, e.RemovedItems, e.AddedItems));
        }

        private void txtFilter_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Assigning Filter again makes the view test every item against the current filter
            // text.
            lvwItems.Items.Filter = new Predicate<object>(ListContains);
        }
    }
}
