/*
 * Turns a ListViewItem into the text of its 1-based position in the ListView that owns it, so the
 * third row shows "3". An item with no index, where IndexFromContainer returns -1, shows "0".
 * ConvertBack always throws.
 */
using System;
using System.Windows.Data;
using System.Windows;
using System.Windows.Controls;

namespace RALBELIA
{
    public class ListViewItemIndexConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            ListViewItem item = (ListViewItem)value;
            ListView listView = ItemsControl.ItemsControlFromItemContainer(item) as ListView;
            return (listView.ItemContainerGenerator.IndexFromContainer(item) + 1).ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
