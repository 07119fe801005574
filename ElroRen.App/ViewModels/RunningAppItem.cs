/*
 * A running program offered for selection; the toolkit turns the marked fields into observable
 * IsAdded and IsChecked properties for binding.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.IO;
using System.Windows.Media;

namespace ElroRen.App.ViewModels;

public sealed partial class RunningAppItem : ObservableObject
{
    public RunningAppItem(string fullPath, string windowTitle, ImageSource? icon, bool isAdded)
    {
        FullPath = fullPath;
        Name = System.IO.Path.GetFileName(fullPath);
        WindowTitle = windowTitle;
        Icon = icon;
        _isAdded = isAdded;
    }

    public string FullPath { get; }
    public string Name { get; }
    public string WindowTitle { get; }
    public ImageSource? Icon { get; }
    /// <summary>
    /// Changing IsAdded also notifies Caption; the constructor sets the field directly, so no
    /// notification fires.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(Caption))] private bool _isAdded;
    [ObservableProperty] private bool _isChecked;
    public string Caption => IsAdded ? "Уже в списке" : WindowTitle;
    public override string ToString() => Name;

    /// <summary>
    /// Blank queries match every item; otherwise the trimmed text is sought case-insensitively in
    /// the name or window title.
    /// </summary>
    public bool Matches(string query)
        => string.IsNullOrWhiteSpace(query)
        || Name.Contains(query.Trim(), StringComparison.OrdinalIgnoreCase)
        || WindowTitle.Contains(query.Trim(), StringComparison.OrdinalIgnoreCase);
}
