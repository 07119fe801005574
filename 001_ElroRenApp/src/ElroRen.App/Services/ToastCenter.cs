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
