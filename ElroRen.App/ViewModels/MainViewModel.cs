/*
 * Drives the main window by mirroring the VPN service's state into bindable properties and turning
 * button presses into service and API calls. Events from the service reach OnEvent and
 * HandleServiceConnected over IPC and are moved to the UI thread by OnUi. They update State and
 * related fields, and RefreshStatus then re-announces every computed property listed in
 * StatusProperties. A connection reaches Connected only through service events; ConnectCoreAsync
 * and RequestDisconnectAsync set the Connecting and Disconnecting placeholders locally. LoadAsync
 * loads servers and the subscription in parallel, then starts an update check and the one-time
 * auto-connect. Toggles and the chosen server are written back to settings through SaveSetting.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElroRen.App.Controls;
using ElroRen.App.Ipc;
using ElroRen.App.Services;
using ElroRen.App.Telemetry;
using ElroRen.Core;
using ElroRen.Core.Api;
using ElroRen.Core.Ipc;
using ElroRen.Core.Models;

namespace ElroRen.App.ViewModels;

/// <summary>
/// Главный экран: подключение одной кнопкой, выбор сервера, состояние подписки и обновления.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>Сколько ждать ответа службы на «Отключить» прежде чем считать команду потерянной.</summary>
    private static readonly TimeSpan DisconnectWaitTimeout = TimeSpan.FromSeconds(10);

    /// <summary>Пинг свежее этой давности не перемеряется при открытии dropdown серверов.</summary>
    private static readonly TimeSpan PingFreshness = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Every collaborator comes from this one container, and Ipc reads it again on each access.
    /// </summary>
    private readonly AppServices _services;
    private IpcClient Ipc => _services.Ipc;

    /// <summary>
    /// Non-null while a connect attempt is in flight, so it works as a single-slot guard.
    /// Disconnect and service loss cancel it and clear it.
    /// </summary>
    private CancellationTokenSource? _connectCts;
    /// <summary>
    /// A one-shot callback that OnStateChanged runs and clears once State reaches Disconnected or
    /// Error.
    /// </summary>
    private Action? _afterDisconnected;

    /// <summary>
    /// Set false when the IPC link drops and set true again by any service event.
    /// </summary>
    [ObservableProperty] private bool _serviceConnected;
    /// <summary>
    /// Normally mirrors the service's effective state, but connect and disconnect set it ahead of
    /// the service.
    /// </summary>
    [ObservableProperty] private VpnState _state = VpnState.Disconnected;
    [ObservableProperty] private string _trafficText = ZeroTrafficText;
    /// <summary>
    /// Shared by the initial value and ResetTraffic, so the text shown for a fresh attempt matches
    /// the text shown at startup.
    /// </summary>
    private const string ZeroTrafficText = "↓ 0 Б  ↑ 0 Б";
    [ObservableProperty] private string? _errorText;
    [ObservableProperty] private string? _noticeText;

    /// <summary>
    /// Servers and ServerOptions are replaced as whole collections on each load and are never
    /// changed in place.
    /// </summary>
    [ObservableProperty] private ObservableCollection<PublicServer> _servers = new();
    [ObservableProperty] private PublicServer? _selectedServer;
    [ObservableProperty] private ObservableCollection<ServerOption> _serverOptions = new();
    /// <summary>Открыт dropdown выбора сервера — индикатор ✓ встаёт на выбранном.</summary>
    [ObservableProperty] private ServerOption? _selectedOption;
    /// <summary>
    /// Opening the list can start a ping round; see OnServerListOpenChanged.
    /// </summary>
    [ObservableProperty] private bool _serverListOpen;
    /// <summary>
    /// Used both as the log message and as the start of the user-facing error.
    /// </summary>
    private const string ServersErrorPrefix = "Не удалось загрузить серверы";

    [ObservableProperty] private string? _serversErrorText;

    /// <summary>
    /// These four toggles are restored from settings, and their change handlers save them back
    /// through SaveSetting.
    /// </summary>
    [ObservableProperty] private bool _killSwitch;
    [ObservableProperty] private bool _ruBypass;
    [ObservableProperty] private bool _startWithWindows;
    [ObservableProperty] private bool _autoConnect;
    [ObservableProperty] private string? _accountEmail;

    /// <summary>Когда последний раз проверяли подписку из-за сбоя подключения (не чаще раза в 30с).</summary>
    private DateTime _lastTroubleCheck = DateTime.MinValue;

    /// <summary>
    /// True only while RestoreSettings assigns the toggles, so their change handlers do not write
    /// the same values straight back.
    /// </summary>
    private bool _restoringSettings;
    /// <summary>
    /// The slug to select when the server list arrives. It starts as the saved value and is then
    /// replaced by the running tunnel's server or by the user's pick.
    /// </summary>
    private string? _preferredSlug;
    /// <summary>
    /// Consumed once by AutoConnectOnceAsync, so only the first LoadAsync can auto-connect.
    /// </summary>
    private bool _autoConnectPending;

    /// <summary>Отпечаток списка приложений-исключений, с которым поднят текущий тоннель.</summary>
    private string? _appliedBypassFingerprint;

    /// <summary>
    /// When the last complete ping round finished. It is reset to null when the server list
    /// reloads, because the new options carry no ping text.
    /// </summary>
    private DateTime? _pingedAt;
    /// <summary>
    /// Stops a second ping round from starting while one is running.
    /// </summary>
    private bool _pinging;

    // 6 попыток по 5 с — ждём, пока загрузится список серверов
    private const int AutoConnectAttempts = 6;
    /// <summary>
    /// Also used as the pause between network retries of a connect. With 6 attempts, five failures
    /// wait 5 s each, 25 s in all, before the sixth failure is reported.
    /// </summary>
    private static readonly TimeSpan AutoConnectRetryDelay = TimeSpan.FromSeconds(5);
    /// <summary>
    /// The service is polled every 200 ms for at most 20 s, which is about 100 checks.
    /// </summary>
    private static readonly TimeSpan ServiceWaitTimeout = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan ServiceWaitPoll = TimeSpan.FromMilliseconds(200);

    /// <summary>
    /// True only after at least one service event since the last link loss. Auto-connect waits for
    /// it so it never acts on a guessed state.
    /// </summary>
    private bool _serviceStateKnown;
    /// <summary>
    /// Set while SyncSelectedOption writes SelectedOption, so OnSelectedOptionChanged ignores that
    /// change and does not start a fastest-server pick or select the server again.
    /// </summary>
    private bool _syncingOption;

    /// <summary>
    /// План — чип и пиктограмма; даты и «нет подписки» — одна карточка в герое.
    /// Без данных — «…», нули не выдаём.
    /// </summary>
    [ObservableProperty] private SubscriptionSnapshot _snapshot = SubscriptionSnapshot.None;
    /// <summary>
    /// Stays at the placeholder until a plan loads; a failed first load replaces it with a no-data
    /// text.
    /// </summary>
    [ObservableProperty] private string _subscriptionText = "…";
    [ObservableProperty] private bool _noSubscription;
    [ObservableProperty] private string? _planChipText;
    [ObservableProperty] private bool _planChipWarning;
    /// <summary>
    /// UTC start of the current session for the connected timer. It is null whenever no session is
    /// running.
    /// </summary>
    [ObservableProperty] private DateTime? _connectedSince;

    /// <summary>Через столько показываем «Служба не отвечает» — дать ей время стартовать.</summary>
    private static readonly TimeSpan ServiceGrace = TimeSpan.FromSeconds(3);
    /// <summary>
    /// The computed properties that depend on State, ServiceConnected, ErrorText, SelectedServer or
    /// Snapshot. RefreshStatus raises PropertyChanged for each one, so a new computed status
    /// property has to be added here or the screen will not refresh it.
    /// </summary>
    private static readonly string[] StatusProperties =
    {
        nameof(CanConnect), nameof(CanDisconnect), nameof(CanChangeServer), nameof(IsTunnelRunning),
        nameof(View), nameof(HeroTitle), nameof(HeroDetail), nameof(ServerLabel),
        nameof(PrimaryActionVisible), nameof(PrimaryActionText), nameof(PrimaryActionEnabled),
        nameof(IsDisconnecting), nameof(SecondaryActionVisible), nameof(SecondaryActionText),
        nameof(ServiceProblemText), nameof(ServiceStatusText),
        nameof(BypassReconnectNeeded), nameof(SubscriptionBannerText),
        nameof(SubscriptionBannerAction), nameof(SubscriptionBannerKind)
    };

    /// <summary>Не перезагружать план чаще раза в минуту.</summary>
    private static readonly TimeSpan SubscriptionRefreshInterval = TimeSpan.FromMinutes(1);

    /// <summary>Таймер следующей проверки плана.</summary>
    private DispatcherTimer? _subscriptionTimer;

    /// <summary>Когда план последний раз загружали.</summary>
    private DateTime? _subscriptionLoadedAt;

    /// <summary>
    /// Settings are restored before subscribing, so no event can arrive while the toggles still
    /// hold defaults. The link state and the last event are then replayed, because both may predate
    /// this object.
    /// </summary>
    public MainViewModel(AppServices services)
    {
        _services = services;
        RestoreSettings();
        Ipc.ConnectedChanged += HandleServiceConnected;
        Ipc.EventReceived += OnEvent;
        if (Ipc.IsConnected) HandleServiceConnected(true);
        if (Ipc.LastEvent is { } last) OnEvent(last);
        StartServiceGrace();
    }

    /// <summary>Всплывающие уведомления.</summary>
    public ToastCenter Toasts => _services.Toasts;

    // -- состояние кнопок и полос ------------------------------------------------

    public bool CanConnect =>
        ServiceConnected && SelectedServer is not null &&
        State is VpnState.Disconnected or VpnState.Error;

    /// <summary>
    /// Counts a pending connect as something to disconnect, so the cancel button stays available
    /// while connecting.
    /// </summary>
    public bool CanDisconnect => State is VpnState.Connected or VpnState.Connecting or VpnState.Reconnecting;

    /// <summary>
    /// Also serves as the "tunnel is down" test for waiting on disconnect, reconnecting and
    /// auto-connect.
    /// </summary>
    public bool CanChangeServer => State is VpnState.Disconnected or VpnState.Error;

    /// <summary>Полоса IP и таймер видны и при переподключении — иначе связь пропадает у глаз и выглядит поломкой. В покое и ошибке их убирают.</summary>
    public bool IsTunnelRunning => ServiceConnected && CanDisconnect;

    /// <summary>
    /// Also runs from the Refresh command. Later calls still start AutoConnectOnceAsync, but it
    /// returns at once because the pending flag has been cleared.
    /// </summary>
    public async Task LoadAsync()
    {
        AccountEmail = _services.Auth.CurrentEmail;
        // серверы и подписка грузятся параллельно
        await Task.WhenAll(LoadServersAsync(), LoadSubscriptionAsync());
        // тихая проверка обновлений
        _ = CheckUpdateAsync(false);
        // Runs without being awaited. It may wait up to the service timeout plus several retry
        // rounds.
        _ = AutoConnectOnceAsync();
    }

    /// <summary>Текст ошибки для пользователя — null для 401: разлогин уведёт на стартовый экран.</summary>
    private static string? UserMessage(Exception ex) =>
        ex is not ApiException { IsUnauthorized: true }
            ? UserErrors.Describe(ex, "Что-то пошло не так. Попробуйте ещё раз — если повторится, напишите нам из «Настройки → Отправить отчёт».")
            : null;

    /// <summary>Перед разлогином/сменой аккаунта — план и ошибки из прошлой учётки не должны показываться.</summary>
    public void ResetAccountState()
    {
        // Clears the previous account's plan and any messages, so nothing from that account shows
        // after a switch.
        ResetSubscription();
        ErrorText = NoticeText = ServersErrorText = null;
    }

    // -- команды -----------------------------------------------------------------

    [RelayCommand]
    private async Task ConnectAsync() => await ConnectCoreAsync(retryNetworkErrors: false);

    /// <param name="retryNetworkErrors">
    /// Только для автоподключения: на холодном старте связь ещё может не подняться.
    /// </param>
    private async Task ConnectCoreAsync(bool retryNetworkErrors)
    {
        // Returns when an attempt already holds the slot or the tunnel is not idle, so a double
        // click sends only one connect.
        if (_connectCts is not null || !CanChangeServer) return;
        // An ended subscription opens renewal instead of starting a connection the API would
        // refuse.
        if (Snapshot.IsEnded) { OpenRenew(); return; }

        ErrorText = null;
        // A missing server or service is shown as an error and nothing is sent.
        if (SelectedServer is not { } server) { ErrorText = "Выберите сервер"; return; }
        if (!ServiceConnected) { ErrorText = "Служба VPN не отвечает"; return; }

        // первая смена состояния приходит асинхронно — без заглушки «Подключаемся…» держится прежняя
        var cts = new CancellationTokenSource();
        try
        {
            _connectCts = cts;
            ResetTraffic();
            ConnectedSince = null;
            // Shows Connecting at once, and sets State locally so the service's later Connected
            // event sees Connecting as the previous state and starts the timer.
            ApplyState(VpnState.Connecting);
            try
            {
                // A cancellation means a disconnect or a service loss took the slot and already
                // handled the state. A 403 goes to the subscription check, and any other error
                // restores idle and checks the plan.
                await SendConnectWithRetryAsync(server, retryNetworkErrors, cts.Token);
            }
            catch (OperationCanceledException) { /* disconnect or a newer connect stole the slot */ }
            catch (ApiException ex) when (ex.IsForbidden) { await HandleConnectForbiddenAsync(ex); }
            catch (Exception ex) { AppLog.Error("Не удалось подключиться", ex); FailConnect(UserMessage(ex)); _ = CheckSubscriptionOnTroubleAsync(); }
        }
        finally
        {
            // Clears the slot only if it still holds this attempt's token source; a disconnect may
            // have cleared it, or a newer attempt may own it.
            if (ReferenceEquals(_connectCts, cts)) _connectCts = null;
            cts.Dispose();
        }
    }

    /// <summary>Отправить подключение; сетевые ошибки повторяются, только если просили (автоподключение на холодном старте).</summary>
    private async Task SendConnectWithRetryAsync(PublicServer server, bool retryNetworkErrors, CancellationToken ct)
    {
        // Only ApiNetworkException is retried, and only while attempt < AutoConnectAttempts. On
        // the last attempt the filter is false, so the exception reaches ConnectCoreAsync.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                await SendConnectAsync(server, ct);
                return;
            }
            catch (ApiNetworkException ex) when (retryNetworkErrors && attempt < AutoConnectAttempts)
            {
                AppLog.Info($"Сеть ещё не готова ({ex.Message}) — повтор подключения, попытка {attempt + 1}");
                // The delay observes the token, so a disconnect during the wait ends the loop with
                // OperationCanceledException.
                await Task.Delay(AutoConnectRetryDelay, ct);
            }
        }
    }

    /// <summary>Собрать параметры подключения и отправить их службе.</summary>
    private async Task SendConnectAsync(PublicServer server, CancellationToken ct)
    {
        // The split-route list is RuCidrs.List when RuBypass is on and empty otherwise. The
        // excluded apps are the cleaned list from settings.
        var payload = await ConnectFlow.BuildAsync(
            _services.Api, server, KillSwitch,
            RuBypass ? RuCidrs.List : Array.Empty<string>(),
            ExcludedApps, ct);
        // Checked after the awaited build, so a disconnect that came during the build does not
        // still send a connect to the service.
        ct.ThrowIfCancellationRequested();
        // Diagnostics use the slug from the payload and fall back to the picked server's slug.
        _services.Diagnostics.OnConnecting(payload.ServerSlug ?? server.Slug, payload.Protocol.ToWire());
        await Ipc.ConnectVpnAsync(payload, ct);
    }

    /// <summary>
    /// Used when the attempt never reached the service. No service event will follow, so the
    /// placeholder has to be replaced here.
    /// </summary>
    private void FailConnect(string? message)
    {
        ErrorText = message;
        // попытка не дошла до службы — «Подключаемся…» висел бы без конца
        if (State == VpnState.Connecting) ApplyState(VpnState.Disconnected);
    }

    [RelayCommand]
    private async Task DisconnectAsync() => await RequestDisconnectAsync();

    /// <returns>false — VPN остался поднятым: состояние не тронуто, вызывающему решать дальше.</returns>
    private async Task<bool> RequestDisconnectAsync()
    {
        // Cancels any connect in flight first, so that attempt's finally block does not keep the
        // slot and its error is not shown.
        _connectCts?.Cancel();
        _connectCts = null;
        var previous = State;
        // Only a reconnect message is cleared; other error text stays until an event or a new
        // attempt replaces it.
        if (previous == VpnState.Reconnecting) ErrorText = null; // текст переподключения не должен висеть после отключения
        ApplyState(VpnState.Disconnecting);
        try
        {
            // Success only means the service accepted the command. The idle state arrives later as
            // an event.
            await Ipc.DisconnectVpnAsync();
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Error("Не удалось отправить команду отключения", ex);
            NoticeText = "Не удалось отключить VPN: служба не ответила. Попробуйте ещё раз.";
            // When the link is still up the previous state is restored, since the tunnel is still
            // running. Without a link the state shows as Disconnected.
            ApplyState(ServiceConnected ? previous : VpnState.Disconnected);
            return false;
        }
    }

    [RelayCommand]
    private async Task RefreshAsync() => await LoadAsync();

    /// <summary>Перед выходом опускаем VPN; если служба не ответила — остаёмся в учётке.</summary>
    [RelayCommand]
    private async Task LogoutAsync()
    {
        // While the VPN is active, logout goes ahead only if the disconnect was accepted and the
        // tunnel became idle within the timeout. Otherwise the method returns and the account
        // stays signed in.
        if (IsVpnActive && !(await DisconnectAndWaitAsync() && CanChangeServer)) return;
        _services.Auth.Logout();
    }

    /// <summary>В покое и ошибке перед выходом спрашивать нечего — демон уже опущен.</summary>
    public bool IsVpnActive => ServiceConnected && State is not (VpnState.Disconnected or VpnState.Error);

    /// <summary>Отключим — разлогиним.</summary>
    public void DeferLogoutUntilDisconnected(Action logout)
    {
        // The callback runs from OnStateChanged on the next Disconnected or Error state.
        _afterDisconnected = logout;
        NoticeText = "Сессия истекла. После отключения VPN войдите заново.";
    }

    /// <returns>Команда принята; покоя ждём не дольше DisconnectWaitTimeout — отключилось ли, смотрит вызывающий. false — демон не ответил, уходить нельзя.</returns>
    private async Task<bool> DisconnectAndWaitAsync()
    {
        // A refused command returns false at once, because the state has already been put back.
        if (!await RequestDisconnectAsync()) return false;
        // The state can already be idle when the service answered with an event before the await
        // finished.
        if (CanChangeServer) return true; // уже отключено
        // RunContinuationsAsynchronously keeps the awaiting code from running inside the
        // PropertyChanged handler.
        var idle = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnChanged(object? _, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(State) && CanChangeServer) idle.TrySetResult();
        }
        PropertyChanged += OnChanged;
        // Waits for idle or the timeout, whichever comes first, and returns true in both cases.
        // Callers check CanChangeServer themselves.
        try { await Task.WhenAny(idle.Task, Task.Delay(DisconnectWaitTimeout)); }
        finally { PropertyChanged -= OnChanged; }
        return true;
    }

    // -- события от службы -------------------------------------------------------

    private void HandleServiceConnected(bool connected)
    {
        // Runs on the UI thread. When the link drops it cancels any connect, forgets the known
        // service state and forces Disconnected, which may also run a deferred logout.
        OnUi(() =>
        {
            ServiceConnected = connected;
            if (!connected)
            {
                _connectCts?.Cancel();
                _connectCts = null;
                _serviceStateKnown = false; // после обрыва состояние службы снова неизвестно
                State = VpnState.Disconnected;
            }
            RefreshStatus();
        });
    }

    /// <summary>
    /// connectedNow and TrackSessionStart compare with the old State, so they must run before the
    /// assignment to State. For example, old Connecting with new Connected sets the timer start and
    /// clears ErrorText.
    /// </summary>
    private void OnEvent(IpcEvent evt)
    {
        OnUi(() =>
        {
            var state = evt.EffectiveState;
            var connectedNow = state == VpnState.Connected && State != VpnState.Connected;
            // Traffic is cleared only when a new attempt starts from idle. A local connect has
            // already set Connecting and cleared the counter itself.
            if ((state is VpnState.Connecting or VpnState.Reconnecting) && State is VpnState.Disconnected or VpnState.Error)
                ResetTraffic(); // новая попытка — трафик прошлой сессии на экране подключения врёт
            TrackSessionStart(State, state);
            // событие службы значит: она на связи
            ServiceConnected = true;
            _serviceStateKnown = true;
            ApplyServiceSession(evt);
            TrackAppliedBypass(evt);
            if (connectedNow) ErrorText = null;
            // A reconnect replaces the error text with attempt info. Other states overwrite it
            // only when the event carries an error, so an older message otherwise stays.
            if (state == VpnState.Reconnecting) ErrorText = ReconnectText(evt);
            else if (evt.Error is not null) ErrorText = evt.Error;
            InPlaceRecovery = state == VpnState.Reconnecting && evt.Attempt == 0;
            State = state;
            // сбой или переподключение — возможно, кончилась подписка
            if (state is VpnState.Error or VpnState.Reconnecting) _ = CheckSubscriptionOnTroubleAsync();
            // Counters update only while connected or reconnecting. In other states the last text
            // stays until the next reset.
            if (evt.Stats is { } stats && state is VpnState.Connected or VpnState.Reconnecting)
                TrafficText = $"↓ {Format.Bytes(stats.RxBytes)}  ↑ {Format.Bytes(stats.TxBytes)}";
            RefreshStatus();
        });
    }

    /// <summary>Обнулить счётчик трафика перед новой попыткой.</summary>
    private void ResetTraffic() => TrafficText = ZeroTrafficText;

    /// <summary>Сменить состояние и обновить зависимые свойства.</summary>
    private void ApplyState(VpnState state)
    {
        // Use this instead of assigning State directly whenever no RefreshStatus call follows.
        State = state;
        RefreshStatus();
    }

    /// <summary>
    /// Attempt 0 or lower gives the error, or a default text. Higher attempts add the number in
    /// parentheses, so attempt 3 with no error gives the default lost-connection text followed by
    /// "(попытка 3)".
    /// </summary>
    private static string ReconnectText(IpcEvent evt)
    {
        if (evt.Attempt <= 0) return evt.Error ?? "Соединение потеряно — восстанавливаю…";
        return $"{evt.Error ?? "Соединение потеряно"} (попытка {evt.Attempt})";
    }

    /// <summary>Первое переподключение (попытка 0) — восстановление на месте.</summary>
    public bool InPlaceRecovery { get; private set; }

    /// <summary>
    /// Runs inline when there is no WPF application or when already on the UI thread. Otherwise
    /// Invoke blocks the calling thread until the action finishes.
    /// </summary>
    private static void OnUi(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
            return;
        }
        dispatcher.Invoke(action);
    }

    // -- приложения-исключения ---------------------------------------------------

    public event Action? ExcludedAppsRequested;

    /// <summary>
    /// Read from settings and cleaned on every access, and never cached. Callers that change the
    /// list must call RefreshExcludedApps.
    /// </summary>
    public IReadOnlyList<string> ExcludedApps => BypassAppsPolicy.Clean(_services.Settings.Current.ExcludedApps);

    /// <summary>
    /// Null rather than "0" when the list is empty.
    /// </summary>
    public string? ExcludedAppsCountText => ExcludedApps.Count > 0 ? ExcludedApps.Count.ToString() : null;

    /// <summary>
    /// Parses the server's protocol string on each read; OnSelectedServerChanged raises its change
    /// notification.
    /// </summary>
    public bool SelectedServerIsAwg =>
        SelectedServer is { } server && VpnProtocolExtensions.ParseProtocol(server.Protocol) == VpnProtocol.AmneziaWg;

    /// <summary>Список исключений изменился после подключения — чтобы он вступил в силу, нужно переподключиться.</summary>
    public bool BypassReconnectNeeded =>
        IsTunnelRunning && !BypassUnavailable &&
        _appliedBypassFingerprint is { } applied &&
        applied != BypassAppsPolicy.Fingerprint(ExcludedApps);

    /// <summary>
    /// Set only by TrackAppliedBypass, which raises the change notification by hand.
    /// </summary>
    public bool BypassUnavailable { get; private set; }

    /// <summary>
    /// Only raises the event; opening the editor is up to the subscriber.
    /// </summary>
    [RelayCommand]
    private void OpenExcludedApps() => ExcludedAppsRequested?.Invoke();

    /// <summary>
    /// These properties read settings directly, so nothing else tells the screen when the
    /// excluded-apps list changes.
    /// </summary>
    public void RefreshExcludedApps()
    {
        OnPropertyChanged(nameof(ExcludedApps));
        OnPropertyChanged(nameof(ExcludedAppsCountText));
        OnPropertyChanged(nameof(BypassReconnectNeeded));
    }

    /// <summary>
    /// Disconnects and then connects again with the current settings, which puts a changed
    /// excluded-apps list into effect. If the tunnel is not idle after the wait, it stops and asks
    /// the user to reconnect manually.
    /// </summary>
    public async Task ReconnectNowAsync()
    {
        if (!IsTunnelRunning || !await DisconnectAndWaitAsync()) return;
        if (!CanChangeServer)
        {
            NoticeText = "Не удалось переподключиться. Подключитесь вручную.";
            return;
        }
        await ConnectCoreAsync(retryNetworkErrors: false);
    }

    /// <summary>
    /// The fingerprint is kept only for an active TrustTunnel session. For other protocols or when
    /// idle it is null, which turns BypassReconnectNeeded off.
    /// </summary>
    private void TrackAppliedBypass(IpcEvent evt)
    {
        var active = evt.EffectiveState is VpnState.Connecting or VpnState.Connected or VpnState.Reconnecting;
        _appliedBypassFingerprint = active && evt.Protocol == VpnProtocol.TrustTunnel ? evt.BypassAppsFingerprint : null;
        var unavailable = active && evt.BypassUnavailable;
        // Notifies only on a real change, because events arrive often.
        if (unavailable == BypassUnavailable) return;
        BypassUnavailable = unavailable;
        OnPropertyChanged(nameof(BypassUnavailable));
    }

    // -- серверы -----------------------------------------------------------------

    private async Task LoadServersAsync()
    {
        try
        {
            var servers = await _services.Api.ServersAsync();
            // Captured before the collections are replaced. A current selection wins over the
            // preferred slug.
            var wantedSlug = SelectedServer?.Slug ?? _preferredSlug;
            Servers = new ObservableCollection<PublicServer>(servers);
            // The Auto entry always comes first, ahead of one option for each server.
            ServerOptions = new ObservableCollection<ServerOption>(new[] { ServerOption.Auto() }.Concat(servers.Select(ServerOption.For)));
            _pingedAt = null;
            // Falls back to the first server when the wanted slug is missing, and to null when the
            // list is empty.
            SelectedServer = Servers.FirstOrDefault(s => s.Slug == wantedSlug) ?? Servers.FirstOrDefault();
            SyncSelectedOption();
            ServersErrorText = null;
            RefreshStatus();
        }
        catch (Exception ex)
        {
            AppLog.Error(ServersErrorPrefix, ex);
            // A 401 gives no message, so no server error is shown and any earlier text stays.
            if (UserMessage(ex) is { } message) ServersErrorText = $"{ServersErrorPrefix}. {message}";
        }
    }

    /// <summary>
    /// Options without a server never match. With no selection the option becomes null. The
    /// reference check skips a set that would raise a notification for nothing.
    /// </summary>
    private void SyncSelectedOption()
    {
        var option = ServerOptions.FirstOrDefault(o => o.Server is not null && o.Server.Slug == SelectedServer?.Slug);
        if (ReferenceEquals(option, SelectedOption)) return;
        _syncingOption = true;
        try { SelectedOption = option; }
        finally { _syncingOption = false; }
    }

    [RelayCommand]
    private void ChangeServer()
    {
        // Opening the list is ignored unless the tunnel is idle, because the server cannot change
        // while it runs.
        if (CanChangeServer) ServerListOpen = true;
    }

    /// <summary>
    /// Runs when Auto is chosen. If a round is already running or the tunnel is busy, it only moves
    /// the dropdown back to the real selection.
    /// </summary>
    private async Task PickFastestAsync()
    {
        var results = await RefreshPingsAsync();
        if (!CanChangeServer || results is null)
        {
            SyncSelectedOption();
            return;
        }
        // Takes the lowest ping among servers that answered. With pings 40, none and 25 it picks
        // the 25 ms server. When none answered, the default tuple has a null Option.
        var fastest = results.Where(r => r.Ping.HasValue).OrderBy(r => r.Ping!.Value).FirstOrDefault();
        if (fastest.Option is null)
        {
            SyncSelectedOption();
            Toasts.Error("Серверы не ответили. Проверьте интернет и попробуйте ещё раз.");
            return;
        }
        SelectedServer = fastest.Option.Server;
        SyncSelectedOption();
        Toasts.Info($"Самый быстрый сейчас: {fastest.Option.Title} ({fastest.Ping} мс)");
    }

    /// <returns>null — замер уже идёт.</returns>
    private async Task<List<(ServerOption Option, int? Ping)>?> RefreshPingsAsync()
    {
        // Null tells the caller a round is already running. An empty list means the round failed,
        // and the caller reports that as no response.
        if (_pinging) return null;
        _pinging = true;
        var options = ServerOptions.Where(o => !o.IsAuto).ToList();
        // Placeholders are set before the parallel measurements start, and every server is
        // measured at once.
        foreach (var option in options) option.PingText = "…";
        try
        {
            var results = await Task.WhenAll(options.Select(async o => (Option: o, Ping: await MeasureAsync(o.Server!))));
            // A server that did not answer shows a dash; one that did shows its time in
            // milliseconds.
            foreach (var (option, ping) in results) option.PingText = ping is { } ms ? $"{ms} мс" : "—";
            _pingedAt = DateTime.UtcNow;
            return results.ToList();
        }
        catch (Exception ex)
        {
            AppLog.Error("Не удалось измерить пинг серверов", ex);
            // On failure the ping texts are cleared and _pingedAt stays unchanged, so the next
            // opening of the list tries again.
            foreach (var option in options) option.PingText = null;
            return new List<(ServerOption Option, int? Ping)>();
        }
        finally
        {
            _pinging = false;
        }
    }

    private static async Task<int?> MeasureAsync(PublicServer s)
    {
        // Servers without a host or a positive port are never contacted and count as unanswered.
        if (string.IsNullOrWhiteSpace(s.Host) || s.Port is not > 0) return null;
        return await LatencyTester.MeasureAsync(s.Host, s.Port.Value, 3, 1500);
    }

    // -- настройки ---------------------------------------------------------------

    public event Action? SettingsRequested;

    /// <summary>
    /// Only raises the event; the subscriber opens the settings screen.
    /// </summary>
    [RelayCommand]
    private void OpenSettings() => SettingsRequested?.Invoke();

    // -- производное состояние для экрана ---------------------------------------

    /// <summary>«Что у пользователя сейчас» — одна из семи; экран выбирает по нему заголовок, действие и видимость полос.</summary>
    public ConnectionView View => State switch
    {
        VpnState.Connecting => ConnectionView.Connecting,
        VpnState.Connected => ConnectionView.Connected,
        // при переподключении без подписки показываем продление
        VpnState.Reconnecting => NoSubscription ? ConnectionView.NoSubscription : ConnectionView.Reconnecting,
        VpnState.Disconnecting => ConnectionView.Disconnecting,
        _ when NoSubscription => ConnectionView.NoSubscription,
        VpnState.Error => ConnectionView.Error,
        // в покое ошибку показывает та же карточка, что после сбоя
        _ => string.IsNullOrEmpty(ErrorText) ? ConnectionView.Disconnected : ConnectionView.Error
    };

    /// <summary>
    /// Follows View, so the NoSubscription title comes from the subscription phase and not from the
    /// VPN state.
    /// </summary>
    public string HeroTitle => View switch
    {
        ConnectionView.Connecting => "Подключаемся…",
        ConnectionView.Connected => "Защищено",
        ConnectionView.Reconnecting => "Восстанавливаем соединение…",
        ConnectionView.Error => "Не удалось подключиться",
        ConnectionView.NoSubscription => SubscriptionAdvice.Hero(Snapshot.Phase).Title,
        ConnectionView.Disconnecting => "Отключаемся…",
        _ => "Защита выключена"
    };

    /// <summary>Подсказка под заголовком — там, где пользователю дальше что-то делать (основное или вторичное).</summary>
    public string? HeroDetail => View switch
    {
        ConnectionView.Connecting => $"{ServerLabel} · обычно до 5 секунд",
        ConnectionView.Reconnecting => ErrorText ?? "Интернет пропал. Подключимся, когда он вернётся",
        ConnectionView.Error => ErrorText ?? "Сервер не отвечает. Попробуйте другой",
        ConnectionView.NoSubscription => SubscriptionAdvice.Hero(Snapshot.Phase).Detail,
        ConnectionView.Disconnecting => ServerLabel,
        ConnectionView.Connected => null,
        _ => "Нажмите «Подключиться»"
    };

    /// <summary>
    /// Falls back to a generic label before any server is selected.
    /// </summary>
    public string ServerLabel => SelectedServer?.ToString() ?? "Сервер";

    /// <summary>
    /// The main button hides whenever the secondary button is shown, so exactly one of them is
    /// visible.
    /// </summary>
    public bool PrimaryActionVisible => !CanDisconnect;

    /// <summary>
    /// In the NoSubscription view the text comes from the subscription advice, matching
    /// MainActionAsync, which opens renewal.
    /// </summary>
    public string PrimaryActionText => View switch
    {
        ConnectionView.Error => "Повторить",
        ConnectionView.NoSubscription => SubscriptionAdvice.Hero(Snapshot.Phase).Action,
        ConnectionView.Disconnecting => "Отключаем…",
        _ => "Подключиться"
    };

    /// <summary>
    /// Disabled while disconnecting, so a connect cannot be pressed before the service has
    /// confirmed idle.
    /// </summary>
    public bool PrimaryActionEnabled => View switch
    {
        // кнопка ведёт не к подключению, а к продлению — иначе «Подключиться» молчала бы на каждое нажатие
        ConnectionView.NoSubscription => true,
        ConnectionView.Disconnecting => false,
        _ => CanConnect
    };

    /// <summary>
    /// True only for the local or reported Disconnecting state, not for the states on either side
    /// of it.
    /// </summary>
    public bool IsDisconnecting => State == VpnState.Disconnecting;

    /// <summary>В покое и после завершения попытки второй кнопки нет — «подключиться и тут же отменить» не рабочий сценарий.</summary>
    public bool SecondaryActionVisible => CanDisconnect;

    /// <summary>«Отменить» — пока подключение не установлено.</summary>
    public string SecondaryActionText => State == VpnState.Connected ? "Отключить" : "Отменить";

    /// <summary>Основная кнопка: подключение или продление подписки.</summary>
    [RelayCommand]
    private Task MainActionAsync()
    {
        // Checks View rather than State, so renewal also opens during a reconnect when the plan
        // has ended.
        if (View == ConnectionView.NoSubscription)
        {
            OpenRenew();
            return Task.CompletedTask;
        }
        return ConnectCoreAsync(retryNetworkErrors: false);
    }

    /// <summary>
    /// _serviceGraceOver never resets, so after the first 3 s any later link loss shows this text
    /// immediately.
    /// </summary>
    public string? ServiceProblemText => !ServiceConnected && _serviceGraceOver
        ? "Служба VPN не отвечает. Перезагрузите компьютер — если не поможет, переустановите приложение."
        : null;

    /// <summary>
    /// Unlike ServiceProblemText, this ignores the grace period.
    /// </summary>
    public string ServiceStatusText => ServiceConnected ? "Служба работает" : "Служба не отвечает";

    /// <summary>
    /// Set once by StartServiceGrace and never cleared.
    /// </summary>
    private bool _serviceGraceOver;

    /// <summary>
    /// The delay continues on the thread pool and then moves to the UI thread. It announces
    /// ServiceProblemText itself, because no state change may happen at that moment.
    /// </summary>
    private void StartServiceGrace()
    {
        _ = Task.Delay(ServiceGrace).ContinueWith(_ => OnUi(() =>
        {
            _serviceGraceOver = true;
            OnPropertyChanged(nameof(ServiceProblemText));
        }), TaskScheduler.Default);
    }

    /// <summary>
    /// Начало сессии для таймера «Подключено»: отсчёт идёт от перехода из Connecting в Connected
    /// и сбрасывается при отключении или ошибке.
    /// </summary>
    private void TrackSessionStart(VpnState previous, VpnState next)
    {
        // Only Connecting → Connected starts the timer. Reconnecting → Connected keeps the old
        // start, and Disconnected → Connected, a tunnel found already up, leaves the value
        // unchanged.
        if (next == VpnState.Connected)
        {
            // Reconnecting → Connected — та же сессия; отсчёт начинается только из Connecting
            if (previous == VpnState.Connecting) ConnectedSince = DateTime.UtcNow;
            return;
        }

        // Connecting and Reconnecting leave the value unchanged.
        if (next is VpnState.Disconnected or VpnState.Disconnecting or VpnState.Error) ConnectedSince = null;
    }

    /// <summary>
    /// INotifyPropertyChanged не говорит о зависимых: без обновления вычисляемых свойств статус
    /// застывал бы на том, каким он был на момент прихода события.
    /// </summary>
    private void RefreshStatus()
    {
        // Only the connect and disconnect commands have CanExecute refreshed here; other commands
        // are not re-evaluated.
        foreach (var property in StatusProperties) OnPropertyChanged(property);
        ConnectCommand.NotifyCanExecuteChanged();
        DisconnectCommand.NotifyCanExecuteChanged();
    }

    // -- подписка ----------------------------------------------------------------

    public event Action? RenewRequested;
    /// <summary>
    /// Raised after the alert's key is saved, so a handler that reads settings already sees it.
    /// </summary>
    public event Action<SubscriptionAlert>? SubscriptionAlertRaised;

    /// <summary>
    /// Recomputed with the current time on every read, and each of the three banner properties
    /// calls it separately.
    /// </summary>
    private SubscriptionBanner? Banner => SubscriptionAdvice.Banner(Snapshot, DateTimeOffset.UtcNow, IsTunnelRunning);

    public string? SubscriptionBannerText => Banner?.Text;
    public string? SubscriptionBannerAction => Banner?.Action;
    public BannerKind SubscriptionBannerKind => Banner?.Kind ?? BannerKind.Info;

    /// <summary>Открыть продление подписки.</summary>
    [RelayCommand]
    public void OpenRenew() => RenewRequested?.Invoke();

    /// <summary>
    /// When the browser cannot be opened, a notice tells the user to open the address by hand.
    /// </summary>
    [RelayCommand]
    public void OpenSubscriptionPage()
    {
        if (!ExternalLinks.Open("https://vpn-portal.example/lk")) NoticeText = "Не удалось открыть браузер. Откройте vpn-portal.example/lk вручную.";
    }

    /// <summary>Перезагрузить план сейчас.</summary>
    public Task RefreshSubscriptionAsync() => LoadSubscriptionAsync();

    /// <summary>
    /// Перезагрузить план, только если он уже загружен и устарел — не дёргать API на каждый клик по иконке в трее.
    /// </summary>
    public Task RefreshSubscriptionIfStaleAsync() =>
        _services.Auth.IsAuthenticated && _subscriptionLoadedAt is { } loadedAt && DateTime.UtcNow - loadedAt >= SubscriptionRefreshInterval
            ? LoadSubscriptionAsync()
            : Task.CompletedTask;

    /// <summary>
    /// The load time is stamped before the request, so a failed load also counts toward the
    /// one-minute limit in RefreshSubscriptionIfStaleAsync.
    /// </summary>
    private async Task LoadSubscriptionAsync()
    {
        _subscriptionLoadedAt = DateTime.UtcNow;
        try
        {
            var wrapper = await _services.Api.MySubscriptionAsync();
            ApplySubscription(wrapper.Subscription, wrapper.LastEnded);
        }
        catch (Exception ex)
        {
            // A failure never replaces a plan that is already known. Only a first-time failure
            // shows the no-data text, and 401s are not logged.
            if (!Snapshot.Known) SubscriptionText = "Подписка: нет данных";
            if (UserMessage(ex) != null) AppLog.Error("Не удалось загрузить подписку", ex);
        }
        // следующая проверка — по сроку плана
        finally { ScheduleSubscriptionCheck(); }
    }

    /// <summary>
    /// An inactive subscription counts as none. An ended plan is taken only when nothing is active,
    /// first from the API and otherwise from the last active plan seen.
    /// </summary>
    private void ApplySubscription(ActiveSubscription? current, LastEndedSubscription? lastEnded)
    {
        var active = current is { IsActive: true } ? current : null;
        var ended = active is null ? lastEnded ?? EndedFromSeen() : null;
        // The third argument marks the snapshot as known, which later failed loads check before
        // showing no-data.
        Snapshot = new SubscriptionSnapshot(active, ended, true);
        if (active is not null) _lastSeenActive = active;
        NoSubscription = active is null;

        SubscriptionText = active is not null
            ? SubscriptionFormatter.Format(active)
            : SubscriptionAdvice.Hero(Snapshot.Phase).Title;
        (PlanChipText, PlanChipWarning) = active is not null
            ? SubscriptionFormatter.Chip(active) : (null, false);
        RefreshStatus();
        // Runs after the screen is refreshed, so alert handlers see the new plan.
        RaiseDueAlert(ended);
    }

    /// <summary>Последняя виденная активная подписка — из неё строим закончившуюся, если API её не вернул.</summary>
    private Core.Models.ActiveSubscription? _lastSeenActive;

    /// <summary>
    /// Builds an ended record only when the last active plan's end time has already passed;
    /// otherwise it returns null.
    /// </summary>
    private LastEndedSubscription? EndedFromSeen()
    {
        // срок последней активной подписки уже прошёл
        if (_lastSeenActive is { } seen &&
            SubscriptionAdvice.ParseTime(seen.EndAt) is { } end && end <= DateTimeOffset.UtcNow)
            return new LastEndedSubscription { PlanLabel = seen.PlanName, EndAt = seen.EndAt, WasTrial = seen.IsTrial };
        return null;
    }

    /// <summary>Сколько последних пометок о показанных напоминаниях хранить.</summary>
    private const int AlertMarksKept = 20;

    /// <summary>
    /// Each alert key is saved once, and SubscriptionAdvice.DueAlert receives the saved keys, so an
    /// alert already shown is passed over.
    /// </summary>
    private void RaiseDueAlert(LastEndedSubscription? ended)
    {
        var marks = _services.Settings.Current.SubscriptionAlerts;
        var alert = SubscriptionAdvice.DueAlert(Snapshot, ended, DateTimeOffset.UtcNow, marks);
        if (alert is null) return;
        // пометка и реакция — до события: наблюдатель (и тест) видит уже сохранённое состояние,
        // а реентерабл из обработчика не даст дубля между двумя изменениями плана подряд
        _services.Settings.Update(s => s with { SubscriptionAlerts = [.. s.SubscriptionAlerts.Append(alert.Key).TakeLast(AlertMarksKept)] });
        SubscriptionAlertRaised?.Invoke(alert);
    }

    /// <summary>
    /// The timer is stopped before its interval is reset, so rescheduling replaces a pending check
    /// instead of adding a second one. Nothing is scheduled when signed out.
    /// </summary>
    private void ScheduleSubscriptionCheck()
    {
        if (!_services.Auth.IsAuthenticated) return;
        _subscriptionTimer ??= CreateSubscriptionTimer();
        _subscriptionTimer.Stop();
        _subscriptionTimer.Interval = SubscriptionAdvice.NextCheck(Snapshot, DateTimeOffset.UtcNow);
        _subscriptionTimer.Start();
    }

    /// <summary>
    /// Created on first use, at Background priority.
    /// </summary>
    private DispatcherTimer CreateSubscriptionTimer()
    {
        var timer = new DispatcherTimer(DispatcherPriority.Background);
        timer.Tick += (_, _) =>
        {
            // Each tick stops the timer, so it fires once; LoadSubscriptionAsync reschedules it in
            // its finally block.
            timer.Stop();
            _ = LoadSubscriptionAsync();
        };
        return timer;
    }

    /// <summary>
    /// The tuple assignment fires the change handlers, but SaveSetting and
    /// OnStartWithWindowsChanged return early while restoring. Autostart registration is therefore
    /// not reapplied at startup.
    /// </summary>
    private void RestoreSettings()
    {
        var settings = _services.Settings.Current;
        _restoringSettings = true;
        try { (KillSwitch, RuBypass, StartWithWindows, AutoConnect) = (settings.KillSwitch, settings.RuBypass, settings.StartWithWindows, settings.AutoConnect); }
        finally { _restoringSettings = false; }
        _preferredSlug = settings.ServerSlug;
        // автоподключение — только при включённой настройке и входе в аккаунт
        _autoConnectPending = settings.AutoConnect && _services.Auth.IsAuthenticated;
    }

    /// <summary>
    /// All setting writes pass through here so that restoring does not echo values back.
    /// </summary>
    private void SaveSetting(Func<UserSettings, UserSettings> change)
    {
        if (!_restoringSettings) _services.Settings.Update(change);
    }

    /// <summary>Демон главный: тоннель, поднятый без приложения, задаёт сервер, kill switch и обход — UI берёт их из его ответа, а не подменяет своими настройками.</summary>
    private void ApplyServiceSession(IpcEvent evt)
    {
        // Applies only while the tunnel is active and reports its server. Setting the two toggles
        // here also saves them, because restoring is not in progress.
        if (evt.EffectiveState is not (VpnState.Connected or VpnState.Connecting or VpnState.Reconnecting) || evt.ServerSlug is not { } slug) return;
        KillSwitch = evt.KillSwitch;
        RuBypass = evt.RuBypass;
        _preferredSlug = slug; // сервер работающего тоннеля важнее сохранённого при запуске приложения
        // When the server list has not arrived yet, the slug is kept in _preferredSlug, and
        // LoadServersAsync selects it once nothing else is selected.
        if (SelectedServer?.Slug != slug && Servers.FirstOrDefault(s => s.Slug == slug) is { } server) SelectedServer = server;
    }

    /// <summary>Сервера могли ещё не приехать — ждём, но не дольше <see cref="AutoConnectAttempts"/> попыток и только если пользователь не начал сам.</summary>
    private async Task AutoConnectOnceAsync()
    {
        // The flag is cleared before any await, so a second LoadAsync that runs concurrently
        // cannot start another auto-connect.
        if (!_autoConnectPending) return;
        _autoConnectPending = false;
        try
        {
            // ждём, пока служба пришлёт своё состояние — на холодном старте она поднимается не сразу
            if (!await WaitForServiceStateAsync())
            {
                AppLog.Info("Автоподключение пропущено: служба не ответила");
                return;
            }
            // Each round checks again for sign-in and an idle tunnel, so a manual connect or
            // logout during the waits stops auto-connect. Without a server it reloads the list, at
            // most six times.
            for (var attempt = 1; attempt <= AutoConnectAttempts; attempt++)
            {
                if (!_services.Auth.IsAuthenticated || !CanChangeServer) return;
                // подписки нет — подключаться бессмысленно
                if (Snapshot.IsEnded) { AppLog.Info("Автоподключение пропущено: нет активной подписки"); return; }
                if (SelectedServer is not null)
                {
                    AppLog.Info("Автоподключение при запуске");
                    // Network errors are retried here because the network may still be coming up
                    // at this point.
                    await ConnectCoreAsync(retryNetworkErrors: true);
                    return;
                }
                await Task.Delay(AutoConnectRetryDelay);
                await LoadServersAsync();
            }
        }
        catch (Exception ex) { AppLog.Error("Автоподключение не удалось", ex); }
    }

    /// <summary>
    /// The condition is checked before the first delay, so a known state returns true at once.
    /// Otherwise it polls until the deadline and returns false.
    /// </summary>
    private async Task<bool> WaitForServiceStateAsync()
    {
        for (var deadline = DateTime.UtcNow + ServiceWaitTimeout;
             !ServiceConnected || !_serviceStateKnown;
             await Task.Delay(ServiceWaitPoll))
        {
            if (DateTime.UtcNow >= deadline) return false;
        }
        return true;
    }

    // -- подписка при сбоях подключения -------------------------------------------

    private static readonly TimeSpan TroubleRecheckInterval = TimeSpan.FromSeconds(30);

    /// <remarks>403 на подключение — сначала перезагружаем план: если подписки нет, показываем продление вместо ошибки.</remarks>
    private async Task HandleConnectForbiddenAsync(ApiException ex)
    {
        // LoadSubscriptionAsync handles its own errors, so NoSubscription here reflects the last
        // plan that loaded.
        await LoadSubscriptionAsync();
        if (NoSubscription)
        {
            ErrorText = null;
            // With no plan the 403 is expected, so the view switches to renewal and no error is
            // shown.
            if (State == VpnState.Connecting) ApplyState(VpnState.Disconnected);
            return;
        }
        FailConnect(ex.Message);
    }

    /// <remarks>Сбой или переподключение — проверить, не кончилась ли подписка; если кончилась, опустить VPN.</remarks>
    private async Task CheckSubscriptionOnTroubleAsync()
    {
        // The time is stamped before the load, so repeated events within 30 s start only one plan
        // check.
        if (!_services.Auth.IsAuthenticated || DateTime.UtcNow - _lastTroubleCheck < TroubleRecheckInterval) return;
        _lastTroubleCheck = DateTime.UtcNow;
        await LoadSubscriptionAsync();
        if (!NoSubscription) return; // активна — сеть, а не подписка

        AppLog.Info("Подписки нет — отключаю VPN вместо бесполезных попыток переподключения");
        ErrorText = null;
        // Only pending or reconnecting tunnels are stopped; Connected and Error states are left as
        // they are.
        if (State is VpnState.Connecting or VpnState.Reconnecting) await RequestDisconnectAsync();
    }

    /// <summary>Вышли из аккаунта — план прошлой учётки не показываем.</summary>
    private void ResetSubscription()
    {
        // The timer is stopped, and the stamps, last seen plan and trouble throttle are cleared,
        // so the next account starts with fresh checks.
        _subscriptionTimer?.Stop();
        _subscriptionLoadedAt = null;
        _lastSeenActive = null; // активная подписка прошлой учётки к новой не относится
        _lastTroubleCheck = DateTime.MinValue;
        Snapshot = SubscriptionSnapshot.None;
        NoSubscription = false;
        SubscriptionText = "…";
        PlanChipText = null;
        PlanChipWarning = false;
    }

    // -- обновления --------------------------------------------------------------

    public async Task CheckUpdateAsync(bool manual)
    {
        // CheckingUpdate blocks overlapping checks. It is reset after the try, which catches every
        // exception.
        if (CheckingUpdate) return;
        CheckingUpdate = true;
        try
        {
            var status = await _services.Update.CheckAsync();
            // An available update is shown as a banner and stored for InstallUpdateAsync. A manual
            // check with no update reports a failure when Info is null and the latest version
            // otherwise.
            if (status is { Available: true, Info: { } info })
            {
                _pendingUpdate = info;
                ShowUpdate($"Доступна версия {info.VersionName}{(status.Mandatory ? " — обязательное обновление" : "")}", "Установить", BannerKind.Info);
                if (manual) Toasts.Info($"Доступна версия {info.VersionName}");
            }
            else if (manual)
            {
                if (status.Info is null) Toasts.Error("Не удалось проверить обновления. Проверьте интернет.");
                else Toasts.Info("У вас последняя версия");
            }
        }
        catch (Exception ex)
        {
            AppLog.Error("Проверка обновления не удалась", ex);
            if (manual) Toasts.Error("Не удалось проверить обновления. Проверьте интернет.");
        }
        CheckingUpdate = false;
    }

    [RelayCommand]
    private Task CheckUpdateManual() => CheckUpdateAsync(manual: true);

    [RelayCommand]
    private async Task InstallUpdateAsync()
    {
        // Does nothing unless a check has found an update.
        if (_pendingUpdate is null) return;
        try
        {
            ShowUpdate("Загружаем обновление…", null, BannerKind.Info);
            // Progress is shown as a whole percentage, so 0.42 shows as 42 %, and each report is
            // moved to the UI thread.
            var progress = new Progress<double>(p => OnUi(() => UpdateText = $"Загружаем обновление… {p:P0}"));
            await _services.Update.DownloadAndInstallAsync(_pendingUpdate, progress);
            ShowUpdate("Установщик запущен", null, BannerKind.Info);
        }
        catch (Exception ex)
        {
            AppLog.Error("Не удалось установить обновление", ex);
            // On failure the banner offers a retry with the same stored update.
            ShowUpdate("Не удалось обновить. Проверьте интернет и попробуйте ещё раз.", "Повторить", BannerKind.Danger);
        }
    }

    /// <summary>
    /// Set only by CheckUpdateAsync and read by InstallUpdateAsync.
    /// </summary>
    private AppVersionInfo? _pendingUpdate;
    [ObservableProperty] private string? _updateText;
    [ObservableProperty] private string? _updateActionText;
    [ObservableProperty] private BannerKind _updateKind;
    /// <summary>
    /// Also bindable, so the screen can show that a check is running.
    /// </summary>
    [ObservableProperty] private bool _checkingUpdate;

    private void ShowUpdate(string text, string? action, BannerKind kind)
    {
        // Sets kind and action before the text.
        UpdateKind = kind; UpdateActionText = action; UpdateText = text;
    }

    // -- реакции на изменение свойств ---------------------------------------------

    partial void OnStateChanged(VpnState value)
    {
        // The callback is cleared before it runs, so it fires once even if it changes the state
        // again.
        if (value is not (VpnState.Disconnected or VpnState.Error) || _afterDisconnected is null) return;
        var after = _afterDisconnected;
        _afterDisconnected = null;
        after();
    }

    /// <summary>
    /// ErrorText can change View between Disconnected and Error, so all status properties are
    /// refreshed.
    /// </summary>
    partial void OnErrorTextChanged(string? value) => RefreshStatus();

    /// <summary>
    /// Persists the slug. A null selection, such as an empty server list, leaves the saved slug
    /// unchanged.
    /// </summary>
    partial void OnSelectedServerChanged(PublicServer? value)
    {
        OnPropertyChanged(nameof(SelectedServerIsAwg));
        SyncSelectedOption();
        RefreshStatus();
        if (value?.Slug is not { } slug) return;
        _preferredSlug = slug;
        SaveSetting(s => s with { ServerSlug = slug });
    }

    /// <summary>
    /// Also fires when the service reports its own kill-switch value, which saves that value.
    /// </summary>
    partial void OnKillSwitchChanged(bool value) => SaveSetting(s => s with { KillSwitch = value });

    /// <summary>
    /// Also fires from ApplyServiceSession, so the service's split-route value is saved as well.
    /// </summary>
    partial void OnRuBypassChanged(bool value) => SaveSetting(s => s with { RuBypass = value });

    /// <summary>
    /// Ignores changes made by SyncSelectedOption and null. Auto starts a fastest-server pick; any
    /// other option selects its server.
    /// </summary>
    partial void OnSelectedOptionChanged(ServerOption? value)
    {
        if (_syncingOption || value is null) return;
        if (value.IsAuto)
        {
            _ = PickFastestAsync();
            return;
        }
        if (!ReferenceEquals(value.Server, SelectedServer)) SelectedServer = value.Server;
    }

    partial void OnServerListOpenChanged(bool value)
    {
        // Pings are refreshed on opening only when the tunnel is idle and the last round is
        // missing or older than one minute.
        if (value && CanChangeServer && (_pingedAt is not { } pingedAt || DateTime.UtcNow - pingedAt > PingFreshness))
            _ = RefreshPingsAsync();
    }

    /// <summary>
    /// Registers autostart before saving, and skips both steps while restoring.
    /// </summary>
    partial void OnStartWithWindowsChanged(bool value)
    {
        if (_restoringSettings) return;
        AutoStart.Apply(value);
        SaveSetting(s => s with { StartWithWindows = value });
    }

    /// <summary>
    /// Only saves the value; it takes effect through _autoConnectPending at the next launch.
    /// </summary>
    partial void OnAutoConnectChanged(bool value) => SaveSetting(s => s with { AutoConnect = value });

    /// <summary>
    /// The plan feeds View and the banner properties, so status is refreshed.
    /// </summary>
    partial void OnSnapshotChanged(SubscriptionSnapshot value) => RefreshStatus();

    /// <summary>
    /// NoSubscription changes which view and main action are shown.
    /// </summary>
    partial void OnNoSubscriptionChanged(bool value) => RefreshStatus();
}
