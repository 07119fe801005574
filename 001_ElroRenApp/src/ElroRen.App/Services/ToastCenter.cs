using CommunityToolkit.Mvvm.ComponentModel;

namespace ElroRen.App.Services;

/// <summary>
/// One line that slides out of the corner and leaves on its own. Home,
/// update and subscription notices all said nearly the same thing into
/// the small status box; a toast is read wherever the user is looking.
///
/// <see cref="ActionText"/> with <see cref="Action"/> puts a button on
/// the toast that runs the action.
/// </summary>
public sealed record Toast(string Text, ToastKind Kind, string? ActionText = null, Action? Action = null);

public enum ToastKind
{
    Info,
    Success,
    Error,
}

/// <summary>
/// Одно уведомление за раз: новое заменяет прежнее, каждое уходит само через несколько секунд.
/// </summary>
public sealed partial class ToastCenter : ObservableObject
{
    private static readonly TimeSpan ShowFor = TimeSpan.FromSeconds(4);
    /// <summary>С кнопкой — дольше: пользователю нужно успеть нажать.</summary>
    private static readonly TimeSpan ShowWithActionFor = TimeSpan.FromSeconds(8);

    [ObservableProperty] private Toast? _current;

    public void Show(Toast toast)
    {
        Current = toast;
        _ = HideLaterAsync(toast);
    }

    public void Info(string text) => Show(new Toast(text, ToastKind.Info));

    public void Error(string text) => Show(new Toast(text, ToastKind.Error));

    private async Task HideLaterAsync(Toast toast)
    {
        await Task.Delay(toast.ActionText is null ? ShowFor : ShowWithActionFor);
        // за это время могли показать другое — его не трогаем
        if (ReferenceEquals(Current, toast)) Current = null;
    }
}
