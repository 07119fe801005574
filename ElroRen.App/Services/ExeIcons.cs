using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ElroRen.App.Services;

/// <summary>
/// Значки программ для списков. Зовут из фоновых потоков, поэтому картинка замораживается
/// (её можно показать в потоке UI), а кэш потокобезопасен.
/// </summary>
public static class ExeIcons
{
    private static readonly ConcurrentDictionary<string, ImageSource?> Cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Failures are cached as null too, so a bad path is not retried. Concurrent first calls may
    /// both run Load, but only one result is kept.
    /// </summary>
    public static ImageSource? Get(string path) => Cache.GetOrAdd(path, Load);

    private static ImageSource? Load(string path)
    {
        try
        {
            using var icon = System.Drawing.Icon.ExtractAssociatedIcon(path);
            if (icon is null) return null;
            var image = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            // Frozen so an image made on a background thread can be shown on the UI thread.
            image.Freeze();
            return image;
        }
        catch (Exception ex)
        {
            AppLog.Error($"Не удалось получить значок {path}", ex);
            return null;
        }
    }
}
