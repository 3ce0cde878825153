/*
 * A binding converter that negates a bool in both directions, so it is its own inverse.
 */
using System;
using System.Windows.Data;

namespace AIImageFix;

public class InverseBooleanConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // The value must be a boxed bool for the cast.
        return !(bool)value;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        return !(bool)value;
    }
}
