// Stand-in for the package Hardcodet.NotifyIcon.Wpf (not served): the namespace
// Hardcodet.Wpf.TaskbarNotification with TaskbarIcon, BalloonIcon and ShowBalloonTip, handed on to
// H.NotifyIcon.Wpf (its maintained fork), so the app's TrayIconController compiles and runs unchanged.
// Like Hardcodet's, Icon never disposes the icon it was given before: the caller owns its icons.
using H.NotifyIcon.Core;

namespace Hardcodet.Wpf.TaskbarNotification;

/// <summary>
/// Only Info and Warning exist here, while Hardcodet's BalloonIcon also has None and Error.
/// </summary>
public enum BalloonIcon
{
    Info,
    Warning,
}

public class TaskbarIcon : H.NotifyIcon.TaskbarIcon
{
    private System.Drawing.Icon? _icon;

    // A TaskbarIcon made in code (not in XAML) appears only after ForceCreate; no efficiency mode.
    public TaskbarIcon() => ForceCreate(enablesEfficiencyMode: false);

    // The base's Icon disposes the previous icon on every change; the caller's icon is kept here
    // and only shown in the tray through the base's UpdateIcon, which leaves its Icon untouched.
    public new System.Drawing.Icon? Icon
    {
        get => _icon;
        set
        {
            _icon = value;
            UpdateIcon(value);
        }
    }

    public void ShowBalloonTip(string title, string message, BalloonIcon symbol) =>
        ShowNotification(title, message, symbol == BalloonIcon.Warning ? NotificationIcon.Warning : NotificationIcon.Info);
}
