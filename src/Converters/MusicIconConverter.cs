/*
 * Maps a bound flag to one of two speaker icons; each icon is loaded lazily once and then shared.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace GameLauncher.Converters;

public class MusicIconConverter : IValueConverter
{
    private static readonly Lazy<BitmapImage> SoundOffIcon =
        new(() => LoadIcon("pack://application:,,,/Icons/SoundOff.png"));

    private static readonly Lazy<BitmapImage> SoundOnIcon =
        new(() => LoadIcon("pack://application:,,,/Icons/SoundOn.png"));

    private static BitmapImage LoadIcon(string uri)
    {
        var img = new BitmapImage();
        img.BeginInit();
        img.UriSource = new Uri(uri, UriKind.Absolute);
        // OnLoad decodes the image during EndInit, and Freeze makes the shared static bitmap
        // read-only so that any thread may use it.
        img.CacheOption = BitmapCacheOption.OnLoad;
        img.EndInit();
        img.Freeze();
        return img;
    }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only a boxed true picks the on icon; false, null or any non-bool value shows the off
        // icon.
        return value is true ? SoundOnIcon.Value : SoundOffIcon.Value;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
