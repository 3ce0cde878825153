/*
 * Binding converter with two jobs. It maps ImageMagick's TextAlignment to and from the labels
 * Left, Centre and Right. It also turns an equality test against the converter parameter into a
 * bool or Visibility, and converts back for radio-button style bindings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using System.Windows;
using ImageMagick;
using TextAlignment = ImageMagick.TextAlignment;

namespace AIImageFix;

public class ComparisonConverter : IValueConverter
{
    /// <summary>
    /// Item sources for selectors: every Gravity value, and the three alignment labels that Convert
    /// and ConvertBack use.
    /// </summary>
    public static IEnumerable<Gravity> Gravities => Enum.GetValues(typeof(Gravity)).Cast<Gravity>();
    public static string[] TextAlignments => new[] { "Left", "Centre", "Right" };

    public object? Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // If targetType is object, it's likely a TextBox.Text binding going TwoWay
        if (targetType == typeof(object) && value is TextAlignment align)
        {
            return align switch
            {
                TextAlignment.Left => "Left",
                TextAlignment.Center => "Centre",
                TextAlignment.Right => "Right",
                _ => align.ToString()
            };
        }

        // Compares string forms, so Gravity.North matches the parameter "North"; a null value and
        // a null parameter also match.
        bool isMatch = value?.ToString() == parameter?.ToString();
        if (targetType == typeof(Visibility))
        {
            return isMatch ? Visibility.Visible : Visibility.Collapsed;
        }
        return isMatch;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (targetType == typeof(TextAlignment) && value is string s)
        {
            return s switch
            {
                "Left" => TextAlignment.Left,
                "Centre" => TextAlignment.Center,
                "Right" => TextAlignment.Right,
                _ => Enum.TryParse<TextAlignment>(s, out var ta) ? ta : TextAlignment.Left
            };
        }

        // Enum.Parse throws if the parameter names no member of the target enum.
        if (value is true && parameter is string p && targetType.IsEnum)
        {
            return Enum.Parse(targetType, p);
        }
        // An unchecked control returns DoNothing, so the source keeps the value set by whichever
        // control is checked.
        return value is true ? parameter! : Binding.DoNothing;
    }
}
