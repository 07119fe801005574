/*
 * Holds the screen shown in Current and switches it in response to events from child view models
 * and the auth service. All children are built once and share the services and the home view
 * model. Return targets remember where the excluded-apps and renew screens go back to. Auth
 * changes and session expiry are moved onto the UI dispatcher before they change the screen.
 */
using System;
using System.Net;
using CommunityToolkit.Mvvm.ComponentModel;
using ElroRen.App.Services;
using ElroRen.Core.Api;

namespace ElroRen.App.ViewModels;

public sealed partial class RootViewModel : ObservableObject
{
    private const string LinkRejectedText = "Ссылка устарела или уже использована — запросите новую";
    private const string LinkFailedText = "Не удалось войти по ссылке — запросите новую";

    private readonly AppServices _services;
    private readonly LoginViewModel _login;
    private readonly MainViewModel _home;
    private readonly ExcludedAppsViewModel _apps;
    private readonly SettingsViewModel _settings;
    private readonly RenewViewModel _renew;
    /// <summary>
    /// The screen that Back returns to; OpenApps and OpenRenew set it before navigating.
    /// </summary>
    private ObservableObject _appsReturnTo;
    private ObservableObject _renewReturnTo;

    [ObservableProperty]
    private ObservableObject _current;

    public MainViewModel Home => _home;
    public ToastCenter Toasts => _services.Toasts;
    public RenewViewModel Renew => _renew;

    public RootViewModel(AppServices services)
    {
        _services = services;
        _login = new LoginViewModel(services.Auth);
        _home = new MainViewModel(services);
        _apps = new ExcludedAppsViewModel(services.Settings, _home, services.Toasts);
        _settings = new SettingsViewModel(_home, services.Toasts);
        _renew = new RenewViewModel(services, _home);
        // The app starts on login, and Evaluate below moves to home if a session already exists.
        _current = _login;
        _appsReturnTo = _home;
        _renewReturnTo = _home;

        _home.SettingsRequested += () => Current = _settings;
        _settings.BackRequested += () => Current = _home;
        _home.ExcludedAppsRequested += () => OpenApps(_home);
        _settings.ExcludedAppsRequested += () => OpenApps(_settings);
        _apps.BackRequested += () => Current = _appsReturnTo;
        _apps.Changed += _home.RefreshExcludedApps;
        _home.RenewRequested += OpenRenew;
        _renew.BackRequested += () => Current = _renewReturnTo;
        _services.Auth.AuthChanged += OnAuthChanged;
        _services.Auth.SessionExpired += OnSessionExpired;
        Evaluate();
    }

    private void OpenApps(ObservableObject from)
    {
        _appsReturnTo = from;
        Current = _apps;
        // Loading runs without being awaited, so the screen appears at once and fills in later.
        _ = _apps.LoadAsync();
    }

    private void OpenRenew()
    {
        if (!_services.Auth.IsAuthenticated)
        {
            return;
        }
        // Opening renew again while it is shown keeps the earlier return target. Otherwise the
        // return goes to settings if coming from settings, and to home from any other screen.
        if (!ReferenceEquals(Current, _renew))
        {
            _renewReturnTo = ReferenceEquals(Current, _settings) ? _settings : _home;
        }
        Current = _renew;
        _ = _renew.ActivateAsync();
    }

    public async Task InitializeAsync()
    {
        // Only an existing session needs the profile loaded. Evaluate runs again so the screen
        // matches the state after loading.
        if (_services.Auth.IsAuthenticated)
        {
            await _services.Auth.LoadMeAsync();
            Evaluate();
        }
    }

    /// <summary>Обрабатывает ссылку входа.</summary>
    public async Task<bool> HandleDeepLinkAsync(string uri)
    {
        try
        {
            var result = await _services.Auth.HandleDeepLinkAsync(uri);
            // Evaluate runs before the error is shown, so the message goes to whichever screen is
            // now current.
            Evaluate();
            if (!result)
            {
                ShowLinkError(LinkFailedText);
            }
            return result;
        }
        catch (Exception ex)
        {
            AppLog.Error("Не удалось обработать deep-link", ex);
            ShowLinkError(LinkErrorText(ex));
            return false;
        }
    }

    private void ShowLinkError(string text)
    {
        if (_services.Auth.IsAuthenticated)
        {
            _home.NoticeText = text;
        }
        else
        {
            _login.ShowError(text);
        }
    }

    /// <summary>
    /// 4xx (кроме 429) — ссылка устарела или уже использована.
    /// Сетевые ошибки, 429 и 5xx — текст самой ошибки.
    /// </summary>
    private static string LinkErrorText(Exception ex) => ex switch
    {
        ApiException { StatusCode: >= HttpStatusCode.BadRequest and < HttpStatusCode.InternalServerError and not HttpStatusCode.TooManyRequests } => LinkRejectedText,
        ApiException or ApiNetworkException => ex.Message,
        _ => LinkFailedText,
    };

    /// <summary>
    /// Invoke runs Evaluate on the UI dispatcher and blocks the caller until it finishes.
    /// </summary>
    private void OnAuthChanged() => App.Current.Dispatcher.Invoke(Evaluate);

    /// <summary>Пока VPN активен, выход откладывается до отключения.</summary>
    private void OnSessionExpired()
    {
        void Apply()
        {
            if (_home.IsVpnActive)
            {
                // Logout is handed to the home view model to run after the disconnect, so an
                // active tunnel is not cut by expiry.
                _home.DeferLogoutUntilDisconnected(ExpireSession);
                return;
            }
            ExpireSession();
        }

        App.Current.Dispatcher.Invoke(Apply);
    }

    private void ExpireSession()
    {
        // The message is set before Logout. Evaluate resets the login form only when
        // authenticated, so the message stays visible.
        _login.ShowSessionExpired();
        _services.Auth.Logout();
    }

    private void Evaluate()
    {
        var authed = _services.Auth.IsAuthenticated;
        if (authed)
        {
            _login.Reset();
        }
        else
        {
            // Clears account data left from the old session when there is no auth.
            _home.ResetAccountState();
        }
        Current = authed ? _home : _login;
        if (authed)
        {
            _ = _home.LoadAsync();
        }
    }

    partial void OnCurrentChanged(ObservableObject value)
    {
        // Every move away from renew deactivates it, and repeated moves call Deactivate again.
        if (!ReferenceEquals(value, _renew))
        {
            _renew.Deactivate();
        }
    }
}
