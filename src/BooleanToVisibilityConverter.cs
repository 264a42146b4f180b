/*
 * Two WPF binding converters that map values to Visibility: one shows an element only when the
 * bound value is true, the other only when it is null. Both return Collapsed rather than Hidden,
 * so a hidden element also gives up its layout space.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace RALNERA
{
    public class BooleanToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null or non-bool value is treated like false and collapses the element.
            if (value is bool && (bool)value)
                return Visibility.Visible;
            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Hidden and Collapsed both map back to false.
            if (value is Visibility && (Visibility)value == Visibility.Visible)
                return true;
            return false;
        }
    }

    // 为空则显示
    public class InverseNullToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value == null ? Visibility.Visible : Visibility.Collapsed;
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // This converter works one way only; a two-way binding that writes back through it
            // would throw.
            throw new NotSupportedException();
        }
    }
}
