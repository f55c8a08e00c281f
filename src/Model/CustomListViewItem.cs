/*
 * Holds a list entry's text, image brush and optional data type, which is shown wrapped in square
 * brackets.
 */
using System;
using System.Windows.Media;

namespace SqlExecNet.Model
{
    class CustomListViewItem
    {
        public CustomListViewItem(String text, VisualBrush bitmap)
            : this(text, bitmap, null)
        {
        }
        public CustomListViewItem(String text, VisualBrush bitmap, string datatype)
        {
            this.Text = text;
            this.Image = bitmap;
            // A null or empty type becomes "", so "int" gives "[int]" and no type gives no
            // brackets.
            this.DataType = !string.IsNullOrEmpty(datatype) ? "[" + datatype + "]" : string.Empty;
        }
        public String Text { get; set; }
        public VisualBrush Image { get; set; }
        public String DataType { get; set; }
    }
}
