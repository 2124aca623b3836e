/*
 * Loads images from application resources by relative path for bindings, caching one frozen bitmap
 * per path string, ignoring case.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace GameLauncher.Converters;

public sealed class StringToImageConverter : IValueConverter
{
    private static readonly ConcurrentDictionary<string, BitmapImage> _cache = new(
        StringComparer.OrdinalIgnoreCase);

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not string s || string.IsNullOrWhiteSpace(s))
        {
            return null;
        }

        return _cache.GetOrAdd(s, static path =>
        {
            try
            {
                // Leading slashes are trimmed, so "/Icons/a.png" and "Icons/a.png" build the same
                // pack URI, but they remain separate cache keys.
                var uri = new Uri("pack://application:,,,/" + path.TrimStart('/'), UriKind.Absolute);
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = uri;
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                // Freezing lets the one cached bitmap be used from any thread.
                bmp.Freeze();
                return bmp;
            }
            catch
            {
                // A failed load caches null, so that path keeps returning null with no further
                // attempt.
                return null;
            }
        });
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
