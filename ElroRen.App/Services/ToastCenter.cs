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
/// One toast at a time: a new one replaces the last, and each leaves on its own after a few seconds.
/// </summary>
public sealed partial class ToastCenter : ObservableObject
{
    private static readonly TimeSpan ShowFor = TimeSpan.FromSeconds(4);
    /// <summary>Longer with a button: the user needs time to press it.</summary>
    private static readonly TimeSpan ShowWithActionFor = TimeSpan.FromSeconds(8);

    [ObservableProperty] private Toast? _current;

    public void Show(Toast toast)
    {
        Current = toast;
        // The hide is not awaited, so Show returns at once. If Show runs on the UI thread, the
        // continuation after the delay resumes there too.
        _ = HideLaterAsync(toast);
    }

    public void Info(string text) => Show(new Toast(text, ToastKind.Info));

    public void Error(string text) => Show(new Toast(text, ToastKind.Error));

    /// <summary>
    /// Checks by reference, not record equality. Two toasts with the same fields are still
    /// different instances, so an old timer never hides a newer toast with the same text.
    /// </summary>
    private async Task HideLaterAsync(Toast toast)
    {
        // Four seconds for plain text, eight when the toast carries a button.
        await Task.Delay(toast.ActionText is null ? ShowFor : ShowWithActionFor);
        // another toast may have replaced it meanwhile; leave that one alone
        if (ReferenceEquals(Current, toast)) Current = null;
    }
}
