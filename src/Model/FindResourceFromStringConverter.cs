/*
 * Turns a resource key string from a binding into the matching application-wide resource; a null
 * value gives null, and converting back is not supported.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SqlExecNet.Model
{
    public class FindResourceFromStringConverter : IValueConverter
    {
        public Object Convert(Object value, Type targetType, Object parameter, CultureInfo culture)
        {
            return value != null ? Application.Current.FindResource((string)value) : null;
        }

        public Object ConvertBack(Object value, Type targetType, Object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
