/*
 * Keeps a tray icon in step with the view model's VPN state. The constructor builds the icon and
 * context menu, then subscribes to property changes and subscription alerts. A State change first
 * goes through NotifyTransition, which may show a balloon, and then Refresh rewrites the tooltip,
 * the toggle item and the icon; server, service and subscription changes only refresh. Opening the
 * window, opening the renew view and exiting are left to the delegates passed in. Icons load once
 * per state key and stay cached until Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using Hardcodet.Wpf.TaskbarNotification;
using ElroRen.App.ViewModels;
using ElroRen.Core.Models;

namespace ElroRen.App.Services;

/// <summary>
/// System tray presence: a state icon, a context menu with quick actions (connect/disconnect,
/// open), a hover tooltip, and balloon notifications. Closing the window only hides it here, and the
/// VPN keeps running in the service either way.
/// </summary>
public sealed class TrayIconController : IDisposable
{
    private const string AppTitle = "ELROREN";

    private readonly TaskbarIcon _tray;
    private readonly MainViewModel _vm;
    private readonly SettingsStore _settings;
    private readonly Action _showWindow;
    private readonly Action _exit;
    private readonly Func<bool> _isWindowOnScreen;
    private readonly Action _showRenew;
    /// <summary>
    /// Set by BuildMenu during construction; UpdateMenu rewrites its header and enabled state,
    /// while ToggleVpn decides what a click does.
    /// </summary>
    private MenuItem _toggleItem = null!;
    /// <summary>
    /// Holds the last state seen, so NotifyTransition can match on the old and new pair; it is
    /// seeded from the view model before any change arrives.
    /// </summary>
    private VpnState _prevState;

    /// <summary>Set by ShowBalloon; read by the balloon-clicked handler.</summary>
    private bool _balloonOpensRenew;

    /// <summary>
    /// Keyed by the names from StateIcon; Disconnecting, Disconnected and unlisted states share
    /// "off", so at most five icons are held.
    /// </summary>
    private readonly Dictionary<string, System.Drawing.Icon> _icons = new();

    public TrayIconController(MainViewModel vm, SettingsStore settings, Action showWindow, Action exit,
        Func<bool> isWindowOnScreen, Action showRenew)
    {
        _vm = vm;
        _settings = settings;
        _showWindow = showWindow;
        _exit = exit;
        _isWindowOnScreen = isWindowOnScreen;
        _showRenew = showRenew;
        _prevState = vm.State;
        // StateIcon and BuildMenu run inside this initializer, before any handler is attached; the
        // Refresh call at the end replaces the plain title tooltip.
        _tray = new TaskbarIcon
        {
            ToolTipText = AppTitle,
            Icon = StateIcon(vm.State),
            ContextMenu = BuildMenu(),
        };
        _tray.TrayLeftMouseUp += (_, _) => _showWindow();
        // The flag reflects only the latest ShowBalloon call, and any non-alert balloon clears it,
        // so only a subscription alert leads to the renew view.
        _tray.TrayBalloonTipClicked += (_, _) =>
        {
            if (_balloonOpensRenew) _showRenew();
            else _showWindow();
        };
        _vm.PropertyChanged += OnVmPropertyChanged;
        _vm.SubscriptionAlertRaised += OnSubscriptionAlert;
        Refresh();
    }

    /// <summary>One-time hint the first time the window is hidden to the tray.</summary>
    public void ShowHiddenHintOnce()
    {
        // The flag is saved before the balloon shows, so later calls return here even if the
        // balloon was never seen.
        if (_settings.Current.TrayHintShown) return;
        _settings.Update(s => s with { TrayHintShown = true });
        ShowBalloon("Приложение свёрнуто в трей и продолжает работать. Открыть — щелчок по значку.",
            BalloonIcon.Info);
    }

    private ContextMenu BuildMenu()
    {
        var menu = new ContextMenu();
        // The header stays empty until UpdateMenu fills it, which the constructor's Refresh does
        // right away.
        _toggleItem = new MenuItem { };
        _toggleItem.Click += (_, _) => ToggleVpn();
        menu.Items.Add(_toggleItem);

        var open = new MenuItem { Header = "Открыть" };
        open.Click += (_, _) => _showWindow();
        menu.Items.Add(open);

        menu.Items.Add(new Separator());

        var exit = new MenuItem { Header = "Выход" };
        exit.Click += (_, _) => ConfirmExit();
        menu.Items.Add(exit);

        // Recomputed on each opening so that CanConnect is read fresh even when none of the
        // handled properties changed.
        menu.Opened += (_, _) => UpdateMenu();
        return menu;
    }

    private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(MainViewModel.State):
                // Uses the stored old state before overwriting it; in the other order every
                // transition would look like a state to itself, which matches no pattern and shows
                // no balloon.
                NotifyTransition(_prevState, _vm.State);
                _prevState = _vm.State;
                Refresh();
                break;
            // Subscription / server / connectivity changes refresh the icon + tooltip + menu
            // (e.g. «Выбрать тариф…» label), without a balloon.
            case nameof(MainViewModel.ServiceConnected):
            case nameof(MainViewModel.SelectedServer):
            case nameof(MainViewModel.NoSubscription):
                Refresh();
                break;
        }
    }

    private void Refresh()
    {
        UpdateTooltip();
        UpdateMenu();
        _tray.Icon = StateIcon(_vm.State);
    }

    private void UpdateTooltip()
    {
        var text = "ELROREN — " + StateWord(_vm.State);
        if (_vm.IsTunnelRunning)
        {
            var server = _vm.SelectedServer;
            if (server is not null) text += " · " + server.DisplayName;
        }
        _tray.ToolTipText = text;
    }

    private void UpdateMenu()
    {
        // Example: while Connecting the item reads «Отключить» and stays enabled, while during
        // Disconnecting it is greyed out.
        switch (_vm.State)
        {
            case VpnState.Connected:
            case VpnState.Connecting:
            case VpnState.Reconnecting:
                _toggleItem.Header = "Отключить";
                _toggleItem.IsEnabled = true;
                break;
            case VpnState.Disconnecting:
                _toggleItem.Header = "Отключение…";
                _toggleItem.IsEnabled = false;
                break;
            // Covers Disconnected, Error and any other state.
            default:
                // No active subscription: the single action opens the tariff picker instead of
                // trying to connect without a token.
                if (_vm.NoSubscription)
                {
                    _toggleItem.Header = "Выбрать тариф…";
                    _toggleItem.IsEnabled = true;
                }
                else
                {
                    _toggleItem.Header = "Подключить";
                    _toggleItem.IsEnabled = _vm.CanConnect;
                }
                break;
        }
    }

    private void ToggleVpn()
    {
        // The checks run in this order, so disconnect wins whenever it is allowed; if none of the
        // three holds, the click does nothing.
        if (_vm.CanDisconnect)
        {
            _vm.DisconnectCommand.Execute(null);
        }
        else if (_vm.NoSubscription)
        {
            // Nothing to connect with — surface the tariff picker instead of failing silently.
            _showRenew();
        }
        else if (_vm.CanConnect)
        {
            _vm.ConnectCommand.Execute(null);
        }
    }

    private void OnSubscriptionAlert(SubscriptionAlert alert) =>
        ShowBalloon(alert.Text, BalloonIcon.Warning, opensRenew: true);

    /// <summary>Shows a balloon only when the window is hidden to the tray.</summary>
    public void NotifyIfHidden(string text)
    {
        if (!_isWindowOnScreen())
            ShowBalloon(text, BalloonIcon.Info);
    }

    private void ConfirmExit()
    {
        // Only a running tunnel asks for confirmation; otherwise exit is immediate, and answering
        // No leaves the app in the tray.
        if (_vm.IsTunnelRunning)
        {
            const string message =
                "VPN сейчас включён. После закрытия приложения он останется включённым — туннель держит служба.\n\n" +
                "Закрыть приложение?";
            if (MessageBox.Show(message, AppTitle, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }
        }
        _exit();
    }

    /// <summary>Balloon notifications for connection-state transitions seen while the window is hidden.</summary>
    private void NotifyTransition(VpnState prev, VpnState now)
    {
        // Maps (old, new) pairs to a balloon text, and unlisted pairs give null and no balloon.
        // Example: Connected to Reconnecting with InPlaceRecovery set and ErrorText "timeout"
        // shows "timeout", while an empty ErrorText falls back to the generic reconnecting
        // message.
        var text = (prev, now) switch
        {
            (VpnState.Connected, VpnState.Reconnecting) => _vm.InPlaceRecovery && !string.IsNullOrEmpty(_vm.ErrorText)
                ? _vm.ErrorText!
                : "Соединение потеряно. Переподключаюсь…",
            (VpnState.Connected, VpnState.Error) => "Соединение потеряно.",
            // Dropping to Disconnected while the service is unreachable means the service went away.
            (VpnState.Connected or VpnState.Connecting, VpnState.Disconnected) when !_vm.ServiceConnected =>
                "Служба VPN недоступна — защита отключена.",
            (VpnState.Reconnecting, VpnState.Connected) => "Подключение восстановлено.",
            (VpnState.Reconnecting, VpnState.Error) => _vm.ErrorText ?? "Не удалось восстановить подключение.",
            (VpnState.Connecting, VpnState.Error) => FailedConnectText(),
            // An attempt that ended in Disconnected with a reason is a failed connect.
            (VpnState.Connecting, VpnState.Disconnected) when !string.IsNullOrEmpty(_vm.ErrorText) => FailedConnectText(),
            _ => null,
        };
        // Balloons only appear while the window is off screen; the icon is Info only when the new
        // state is Connected, otherwise Warning.
        if (text is not null && !_isWindowOnScreen())
            ShowBalloon(text, now == VpnState.Connected ? BalloonIcon.Info : BalloonIcon.Warning);
    }

    /// <summary>Failure that ended an attempt, with its reason.</summary>
    private string FailedConnectText() =>
        string.IsNullOrEmpty(_vm.ErrorText) ? "Не удалось подключиться." : "Не удалось подключиться: " + _vm.ErrorText;

    private void ShowBalloon(string text, BalloonIcon icon, bool opensRenew = false)
    {
        // opensRenew defaults to false, so each ordinary balloon resets where a balloon click
        // leads.
        _balloonOpensRenew = opensRenew;
        _tray.ShowBalloonTip(AppTitle, text, icon);
    }

    private static string StateWord(VpnState state) => state switch
    {
        VpnState.Connected => "подключено",
        VpnState.Connecting => "подключение…",
        VpnState.Reconnecting => "переподключение…",
        VpnState.Disconnecting => "отключение…",
        VpnState.Error => "ошибка",
        _ => "отключено",
    };

    private System.Drawing.Icon StateIcon(VpnState state)
    {
        var key = state switch
        {
            VpnState.Connecting => "connecting",
            VpnState.Connected => "on",
            VpnState.Reconnecting => "reconnecting",
            VpnState.Error => "error",
            _ => "off",
        };
        // A cache hit returns the same Icon object, so icons are disposed only in Dispose.
        if (_icons.TryGetValue(key, out var icon)) return icon;
        icon = LoadIcon(key);
        _icons[key] = icon;
        return icon;
    }

    private static System.Drawing.Icon LoadIcon(string name)
    {
        try
        {
            var uri = new Uri($"pack://application:,,,/ElroRen;component/Assets/Tray/tray-{name}.ico");
            // A null stream or any exception leads to the fallback icon below; exceptions are
            // logged first.
            using var stream = Application.GetResourceStream(uri)?.Stream;
            if (stream is not null)
            {
                // Hand the tray a size matching the small-icon metrics so Windows doesn't downscale
                // (and blur) one of the large images.
                return new System.Drawing.Icon(stream, SmallIconSize());
            }
        }
        catch (Exception ex)
        {
            AppLog.Error($"Не удалось загрузить значок трея {name}", ex);
        }
        // The system shield is cached like any loaded icon, so Dispose filters it out by
        // reference.
        return System.Drawing.SystemIcons.Shield;
    }

    /// <summary>SM_CXSMICON × SM_CYSMICON — the small-icon size for the current DPI.</summary>
    private static System.Drawing.Size SmallIconSize()
    {
        return new System.Drawing.Size(Native.GetSystemMetrics(Native.SmCxSmIcon), Native.GetSystemMetrics(Native.SmCySmIcon));
    }

    private static class Native
    {
        public const int SmCxSmIcon = 49; // SM_CXSMICON
        public const int SmCySmIcon = 50; // SM_CYSMICON

        [DllImport("user32.dll")]
        public static extern int GetSystemMetrics(int index);
    }

    public void Dispose()
    {
        // Handlers are detached first, so no view model event touches the tray after it is
        // disposed.
        _vm.PropertyChanged -= OnVmPropertyChanged;
        _vm.SubscriptionAlertRaised -= OnSubscriptionAlert;
        _tray.Dispose();
        foreach (var icon in _icons.Values.Where(static i => !ReferenceEquals(i, System.Drawing.SystemIcons.Shield)))
        {
            icon.Dispose();
        }
    }
}
