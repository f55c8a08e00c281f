/*
 * Returns the new-tab button template for the collection view's new-item placeholder and the
 * regular template for every other item.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace SqlExecNet.ViewModel
{
    public class TemplateSelector : DataTemplateSelector
    {
        public DataTemplate ItemTemplate { get; set; }
        public DataTemplate NewButtonTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item == CollectionView.NewItemPlaceholder)
                return NewButtonTemplate;
            return ItemTemplate;
        }
    }
}
