using Microsoft.Win32;

namespace ElroRen.App.Services;

/// <summary>Выбор программ (.exe) в стандартном окне Windows.</summary>
public static class ExePicker
{
    /// <returns>Выбранные пути; пусто, если окно закрыли.</returns>
    public static IReadOnlyList<string> Pick()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Выберите программы, которые будут работать без VPN",
            Filter = "Программы (*.exe)|*.exe",
            Multiselect = true,
            CheckFileExists = true,
        };
        // ShowDialog returns null or false on cancel. Both give an empty list.
        return dialog.ShowDialog() == true ? dialog.FileNames : [];
    }
}
