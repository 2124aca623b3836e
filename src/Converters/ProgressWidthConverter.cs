/*
 * Returns a progress bar's filled width from its full width, its current value and its maximum.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace GameLauncher.Converters;

public class ProgressWidthConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        if (values?.Length == 3 &&
            values[0] is double width &&
            values[1] is double value &&
            values[2] is double maximum &&
            maximum > 0)
        {
            // The ratio is clamped to 0..1: width 200, value 50 and max 100 give 100, and value
            // 150 gives 200. Wrong types or a maximum of 0 return 0.
            double ratio = Math.Max(0, Math.Min(1, value / maximum));
            return width * ratio;
        }

        return 0.0;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
