/*
 * Turns a colour string from a binding into a frozen SolidColorBrush and caches one brush per
 * string, ignoring case, so "Red" and "red" share one instance.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace GameLauncher.Converters;

public sealed class StringToBrushConverter : IValueConverter
{
    private static readonly ConcurrentDictionary<string, SolidColorBrush> _cache = new(
        StringComparer.OrdinalIgnoreCase);

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Null, non-string or blank input returns null and is never cached.
        if (value is not string s || string.IsNullOrWhiteSpace(s))
        {
            return null;
        }

        return _cache.GetOrAdd(s, static key =>
        {
            try
            {
                var color = (Color)ColorConverter.ConvertFromString(key);
                var brush = new SolidColorBrush(color);
                brush.Freeze();
                return brush;
            }
            catch
            {
                // A string that ColorConverter cannot parse maps to Transparent, and that result
                // stays cached, so the string is not tried again.
                return Brushes.Transparent;
            }
        });
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
