/*
 * Turns a stored program path into an immutable display entry: the file name becomes Name, and
 * whether the file exists decides both Icon and Caption.
 */
using System.IO;
using System.Windows.Media;
using ElroRen.App.Services;

namespace ElroRen.App.ViewModels;

public sealed record ExcludedAppItem(string FullPath, string Name, ImageSource? Icon, string Caption)
{
    public string RemoveAutomationName => $"Удалить {Name}";

    public static ExcludedAppItem From(string fullPath)
    {
        // Checked once so that icon and caption agree for a missing file.
        var exists = File.Exists(fullPath);
        return new ExcludedAppItem(
            fullPath,
            Path.GetFileName(fullPath),
            exists ? ExeIcons.Get(fullPath) : null,
            exists ? fullPath : $"Файл не найден: {fullPath}");
    }
    public override string ToString() => Name;
}
