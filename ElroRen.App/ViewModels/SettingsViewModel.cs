/*
 * Settings screen that raises navigation events for the root view model, shows the version, and
 * starts a problem report by mail, with a toast for the result.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElroRen.App.Services;
using ElroRen.Core;

namespace ElroRen.App.ViewModels;

public sealed partial class SettingsViewModel : ObservableObject
{
    private readonly ToastCenter _toasts;

    public SettingsViewModel(MainViewModel home, ToastCenter toasts)
    {
        Home = home;
        _toasts = toasts;
    }

    public MainViewModel Home { get; }

    public string Version => AppInfo.VersionName;

    public event Action? BackRequested;
    public event Action? ExcludedAppsRequested;

    [RelayCommand]
    private void Back() => BackRequested?.Invoke();

    [RelayCommand]
    private void OpenExcludedApps() => ExcludedAppsRequested?.Invoke();

    [RelayCommand]
    private void SendReport()
    {
        // True means the mail client opened, and the toast then reminds the user to attach the
        // log. False falls back to an error toast.
        if (ExternalLinks.SendProblemReport())
        {
            _toasts.Info("Письмо открыто. Приложите к нему файл журнала app.log");
            return;
        }
        _toasts.Error("Не удалось открыть почту. Напишите на support@helpdesk.example и приложите файл журнала.");
    }
}
