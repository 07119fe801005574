// Stand-in for the package Hardcodet.NotifyIcon.Wpf (not served): the namespace
// Hardcodet.Wpf.TaskbarNotification with TaskbarIcon, BalloonIcon and ShowBalloonTip, handed on to
// H.NotifyIcon.Wpf (its maintained fork), so the app's TrayIconController compiles and runs unchanged.
using H.NotifyIcon.Core;

namespace Hardcodet.Wpf.TaskbarNotification;

public enum BalloonIcon
{
    Info,
    Warning,
}

public class TaskbarIcon : H.NotifyIcon.TaskbarIcon
{
    // A TaskbarIcon made in code (not in XAML) appears only after ForceCreate; no efficiency mode.
    public TaskbarIcon() => ForceCreate(enablesEfficiencyMode: false);

    public void ShowBalloonTip(string title, string message, BalloonIcon symbol) =>
        ShowNotification(title, message, symbol == BalloonIcon.Warning ? NotificationIcon.Warning : NotificationIcon.Info);
}
