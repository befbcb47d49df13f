/*
 * Turns a progress value and its maximum into a whole-number percentage string for a
 * multi-binding. It returns empty text when the bar is indeterminate or no ratio can be formed.
 * Converting back is not supported.
 */
using System;

namespace FennoTo;

public sealed class ProgressPercentConverter : System.Windows.Data.IMultiValueConverter
{
    public static string Format(double value, double maximum, bool indeterminate)
    {
        if (indeterminate || !double.IsFinite(value) || !double.IsFinite(maximum) || maximum <= 0)
        {
            return string.Empty;
        }

        // The ratio is clamped to 0..1 before scaling, so 150 of 100 shows "100%" and 1 of 3 gives
        // 33.33, shown as "33%".
        return (Math.Clamp(value / maximum, 0, 1) * 100).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "%";
    }

    public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // Fewer than three values, or a value of the wrong type, gives empty text instead of an
        // exception.
        return values.Length >= 3 && values[0] is double value && values[1] is double maximum && values[2] is bool indeterminate ? Format(value, maximum, indeterminate) : string.Empty;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
}
