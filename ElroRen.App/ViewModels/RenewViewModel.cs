/*
 * Runs the subscription renewal screen as a series of steps. It first loads plans, payment methods
 * and any open manual order together. The user then picks a tier, plan and method. Paying either
 * opens a browser invoice and waits for it, or creates a manual transfer order whose status is
 * polled. One DispatcherTimer serves both waits: PollAsync routes each tick by the current Step,
 * and only RestartPoll re-arms the timer while the screen is active. Success comes from an order
 * status of "confirmed" or from the home view model's snapshot showing a later paid expiry than
 * before payment.
 */
using System.Net;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElroRen.App.Services;
using ElroRen.Core.Api;
using ElroRen.Core.Models;

namespace ElroRen.App.ViewModels;

/// <summary>
/// Renewal flow: choose a tier and a payment method, then pay — either through the hosted invoice
/// opened in the browser, or manual by transfer (card/phone details + a transfer code the user
/// enters in the bank). A manual order is confirmed by the operator, so we poll its status.
/// </summary>
public sealed partial class RenewViewModel : ObservableObject
{
    /// <summary>
    /// Manual orders are re-read every 5 seconds and browser payments every 10 seconds. Browser
    /// polling stops re-arming once 60 minutes have passed since the last RestartWait.
    /// </summary>
    private static readonly TimeSpan OrderPollInterval = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan WaitPollInterval = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan WaitLimit = TimeSpan.FromMinutes(60);

    private readonly AppServices _services;
    private readonly MainViewModel _home;
    /// <summary>
    /// Shared by manual-order and browser-wait polling. It is stopped at the start of every tick so
    /// a slow request never overlaps the next one, and it only runs again through RestartPoll.
    /// </summary>
    private readonly DispatcherTimer _poll;
    /// <summary>
    /// Expiry recorded by PayAsync when the subscription was already paid, otherwise null.
    /// TrySucceed measures "moved forward" against this value.
    /// </summary>
    private DateTimeOffset? _endBefore;
    private IReadOnlyList<PublicPlan> _allPlans = Array.Empty<PublicPlan>();
    /// <summary>
    /// Set by ActivateAsync and cleared by Deactivate. RestartPoll checks it, so a request that
    /// finishes after the screen is left cannot restart the timer.
    /// </summary>
    private bool _active;

    [ObservableProperty] private RenewStep _step;
    [ObservableProperty] private string? _errorText;
    [ObservableProperty] private bool _busy;
    [ObservableProperty] private bool _soloTier;
    [ObservableProperty] private IReadOnlyList<PlanOption> _visiblePlans = Array.Empty<PlanOption>();
    [ObservableProperty] private PlanOption? _selectedPlan;
    [ObservableProperty] private IReadOnlyList<MethodOption> _methods = Array.Empty<MethodOption>();
    [ObservableProperty] private MethodOption? _selectedMethod;
    [ObservableProperty] private string? _successText;
    [ObservableProperty] private ManualOrder? _order;
    [ObservableProperty] private bool _confirmingPaid;

    public RenewViewModel(AppServices services, MainViewModel home)
    {
        _services = services;
        _home = home;
        _poll = new DispatcherTimer(DispatcherPriority.Background);
        _poll.Tick += async (_, _) => await PollAsync();
    }

    /// <summary>The user closed the renewal and wants to go back to the home screen.</summary>
    public event Action? BackRequested;

    /// <summary>Payment is confirmed and the subscription is active; carries a short message for the user.</summary>
    public event Action<string>? PaymentConfirmed;

    public bool HasSolo => _allPlans.Any(p => p.IsSolo);
    public bool HasMulti => _allPlans.Any(p => !p.IsSolo);
    public bool ShowTierSwitch => HasSolo && HasMulti;
    public bool ShowMethods => Methods.Count > 1;
    /// <summary>
    /// True only on the Plans step, so the "unavailable" text never shows while loading or during a
    /// payment. It reads both Step and Methods, so both change handlers raise it.
    /// </summary>
    public bool NoMethods => Step == RenewStep.Plans && Methods.Count == 0;

    public string? NoMethodsText => NoMethods
        ? "Оплата в приложении сейчас недоступна. Оформите подписку в личном кабинете на сайте." : null;

    public string PayText => SelectedPlan is { } plan ? "Оплатить " + plan.PriceText : "Оплатить";

    public string Title => RenewTexts.Title(_home.Snapshot.Phase);

    public string Lead => RenewTexts.Lead(_home.Snapshot, DateTimeOffset.UtcNow);

    /// <summary>
    /// Reads the home view model's tunnel state, which is not observed here. It is re-announced
    /// only when Step changes.
    /// </summary>
    public bool CanConnectAfter => !_home.IsTunnelRunning;

    /// <summary>
    /// The generated Step setter knows nothing of the computed properties that read Step, so they
    /// are announced here.
    /// </summary>
    partial void OnStepChanged(RenewStep value)
    {
        OnPropertyChanged(nameof(NoMethods));
        OnPropertyChanged(nameof(NoMethodsText));
        OnPropertyChanged(nameof(CanConnectAfter));
    }

    /// <summary>
    /// Switching tier rebuilds the visible plans and picks a default plan in the new tier.
    /// </summary>
    partial void OnSoloTierChanged(bool value) => ShowTier();

    partial void OnSelectedPlanChanged(PlanOption? value) => OnPropertyChanged(nameof(PayText));

    partial void OnMethodsChanged(IReadOnlyList<MethodOption> value)
    {
        OnPropertyChanged(nameof(ShowMethods));
        OnPropertyChanged(nameof(NoMethods));
        OnPropertyChanged(nameof(NoMethodsText));
    }

    /// <summary>Loads plans and payment methods (and a still-open manual order, if there is one).</summary>
    public async Task ActivateAsync()
    {
        _active = true;
        ErrorText = null;
        Step = RenewStep.Loading;
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Lead));
        try
        {
            // All three requests start before any await, so they run concurrently. If any of them
            // fails, WhenAll throws and the catch shows LoadError. Reading .Result afterwards does
            // not block, because every task has completed.
            var plans = _services.Api.PlansAsync();
            var methods = _services.Api.PaymentMethodsAsync();
            var order = _services.Api.ManualOrderAsync();
            await Task.WhenAll(plans, methods, order);

            ApplyPlans(plans.Result, methods.Result.Methods);

            var open = order.Result.Order;
            // A still-open manual order skips plan choice and resumes at the Manual step with
            // polling.
            if (open is not null && open.IsOpen)
            {
                ShowOrder(open);
            }
            else
            {
                Step = RenewStep.Plans;
            }
        }
        catch (Exception ex)
        {
            AppLog.Error("Не удалось загрузить тарифы", ex);
            ErrorText = UserErrors.Describe(ex, "Не удалось загрузить тарифы. Проверьте интернет и попробуйте ещё раз.");
            // RetryLoadAsync reruns ActivateAsync from this state.
            Step = RenewStep.LoadError;
        }
    }

    /// <summary>Stops polling when the renewal screen is left.</summary>
    public void Deactivate()
    {
        _active = false;
        _poll.Stop();
    }

    [RelayCommand]
    private Task RetryLoadAsync() => ActivateAsync();

    [RelayCommand]
    private void Back()
    {
        Deactivate();
        BackRequested?.Invoke();
    }

    [RelayCommand]
    private void ChoosePlanAgain()
    {
        // Only local state is reset: polling stops and the order is forgotten, but no request is
        // sent to the server.
        _poll.Stop();
        Order = null;
        ErrorText = null;
        Step = RenewStep.Plans;
    }

    [RelayCommand]
    private void OpenAccountPage() => _home.OpenSubscriptionPage();

    private void ApplyPlans(IReadOnlyList<PublicPlan> plans, IReadOnlyList<PaymentMethodInfo> methods)
    {
        // Plans with a non-positive month count or price are dropped, and the rest are ordered by
        // SortOrder. The tier flags derive from _allPlans, so they are re-raised.
        _allPlans = plans.Where(p => p.Months > 0 && p.MonthlyPriceKop > 0).OrderBy(p => p.SortOrder).ToList();
        OnPropertyChanged(nameof(HasSolo));
        OnPropertyChanged(nameof(HasMulti));
        OnPropertyChanged(nameof(ShowTierSwitch));

        // Solo is the default only when no multi plans exist. With both kinds available, SoloTier
        // is false and multi plans are shown. ShowTier is called directly because the change
        // handler does not fire when SoloTier keeps its value.
        SoloTier = !HasMulti && HasSolo;
        ShowTier();

        Methods = methods.Select(m => new MethodOption(m)).ToList();
        // The manual method is preferred as the default, otherwise the first one. With no methods
        // the selection is null and PayAsync does nothing.
        SelectedMethod = Methods.FirstOrDefault(m => m.IsManual) ?? Methods.FirstOrDefault();
    }

    private void ShowTier()
    {
        VisiblePlans = _allPlans.Where(p => p.IsSolo == SoloTier).Select(p => new PlanOption(p)).ToList();
        // The plan marked Popular is preselected, else the first plan. An empty tier leaves the
        // selection null.
        SelectedPlan = VisiblePlans.FirstOrDefault(p => p.Plan.Popular) ?? VisiblePlans.FirstOrDefault();
    }

    [RelayCommand]
    private async Task PayAsync()
    {
        // The Busy check stops a second checkout from starting while one is still in flight.
        if (SelectedPlan is not { } plan || SelectedMethod is not { } method || Busy) return;
        Busy = true;
        ErrorText = null;
        // Keep the current expiry so a later change of it can be read as "payment confirmed".
        _endBefore = _home.Snapshot.Phase == SubscriptionPhase.Paid ? _home.Snapshot.EndsAt : null;
        try
        {
            // Only the browser path uses InvoiceUrl. The manual path ignores the result and
            // re-reads the order from the server.
            var result = await _services.Api.CheckoutAsync(new CheckoutRequest(plan.Plan.Slug, method.Provider));
            if (method.IsManual)
            {
                await LoadOrderAsync();
            }
            else
            {
                StartExternalWait(result.InvoiceUrl);
            }
        }
        catch (ApiException ex) when (ex.StatusCode == HttpStatusCode.Conflict && method.IsManual)
        {
            // Another order is already open — show it instead.
            await LoadOrderAsync();
        }
        catch (Exception ex)
        {
            AppLog.Error("Не удалось создать оплату", ex);
            // On failure the step stays as it was, so the user can press pay again.
            ErrorText = UserErrors.Describe(ex, "Не удалось начать оплату. Попробуйте ещё раз.");
        }
        finally
        {
            Busy = false;
        }
    }

    private async Task PollAsync()
    {
        // If Step is neither Manual nor ExternalWait, the timer stays stopped after this tick.
        _poll.Stop();
        if (Step == RenewStep.Manual)
        {
            await PollOrderAsync();
        }
        else if (Step == RenewStep.ExternalWait)
        {
            await PollExternalAsync();
        }
    }

    /// <summary>
    /// A payment counts as confirmed once the subscription is paid and its expiry has moved forward
    /// from what it was before. A fresh trial or a "no subscription" answer must not be reported as
    /// a confirmed payment.
    /// </summary>
    private bool TrySucceed()
    {
        var snapshot = _home.Snapshot;
        // Example: if the old expiry was T, a snapshot expiry of T plus 30 seconds is rejected as
        // unchanged, while T plus a month succeeds. When _endBefore is null, the lifted comparison
        // is false, so any paid snapshot with an expiry counts.
        if (snapshot.Phase != SubscriptionPhase.Paid || snapshot.EndsAt is not { } until) return false;
        if (until <= _endBefore?.AddMinutes(1)) return false;

        Succeed(until);
        return true;
    }

    private void Succeed(DateTimeOffset activeUntil)
    {
        // Stopping the timer here ends both kinds of polling. Listeners to PaymentConfirmed
        // receive the same date text with a prefix.
        _poll.Stop();
        SuccessText = $"Подписка активна до {activeUntil.LocalDateTime:dd.MM.yyyy}";
        Step = RenewStep.Success;
        PaymentConfirmed?.Invoke("Оплата получена. " + SuccessText + ".");
    }

    [RelayCommand]
    private void ConnectAfter()
    {
        // Back deactivates and raises BackRequested before the connection is started, and only if
        // the home screen allows connecting.
        Back();
        if (_home.CanConnect)
        {
            _home.ConnectCommand.Execute(null);
        }
    }

    // ----- Manual order ---------------------------------------------------------------

    public bool OrderAwaitingPayment => Order?.Status == "awaiting_payment";
    public bool OrderAwaitingConfirmation => Order?.Status == "awaiting_confirmation";
    /// <summary>
    /// False when there is no order. True for a closed order that ended in any status other than
    /// "confirmed".
    /// </summary>
    public bool OrderClosed => Order is { IsOpen: false } and var o && o.Status != "confirmed";

    public string AmountText => Order is { } o ? RenewTexts.Amount(o) : "";
    public bool HasCard => RenewTexts.HasCard(Order);
    public string? PhoneText => RenewTexts.Phone(Order?.Details.Phone);
    public string? CardText => RenewTexts.Card(Order?.Details.CardNumber);
    public string DeadlineText => RenewTexts.Deadline(Order);
    public IReadOnlyList<StepItem> Steps => RenewTexts.Steps(Order);
    public string? OrderClosedText => RenewTexts.Closed(Order);
    public string ConfirmPaidText => RenewTexts.ConfirmPaid(Order);

    partial void OnOrderChanged(ManualOrder? value)
    {
        // Every order-derived property is re-raised on each Order assignment, including polls that
        // return unchanged data.
        foreach (var name in new[]
                 {
                     nameof(OrderAwaitingPayment), nameof(OrderAwaitingConfirmation), nameof(OrderClosed),
                     nameof(AmountText), nameof(HasCard), nameof(PhoneText), nameof(CardText),
                     nameof(DeadlineText), nameof(Steps), nameof(OrderClosedText), nameof(ConfirmPaidText)
                 })
        {
            OnPropertyChanged(name);
        }
    }

    private async Task LoadOrderAsync()
    {
        var order = (await _services.Api.ManualOrderAsync()).Order;
        if (order is null)
        {
            // The step is left unchanged, so the user stays where they were and sees this message.
            ErrorText = "Заказ на перевод не создался. Попробуйте ещё раз или выберите другой способ.";
            return;
        }
        ShowOrder(order);
    }

    private void ShowOrder(ManualOrder order)
    {
        Order = order;
        ConfirmingPaid = false;
        Step = RenewStep.Manual;
        if (order.Status == "confirmed")
        {
            // ShowOrder is synchronous, so finishing is started without awaiting. The screen sits
            // on the Manual step until the subscription refresh completes.
            _ = FinishConfirmedAsync(order);
            return;
        }
        // A closed, unconfirmed order is shown without polling, which leaves OrderClosed true.
        if (order.IsOpen)
        {
            RestartPoll(OrderPollInterval);
        }
    }

    private async Task PollOrderAsync()
    {
        try
        {
            var order = (await _services.Api.ManualOrderAsync()).Order;
            // The answer is dropped if the user went back to plans or another step while the
            // request was in flight.
            if (Step != RenewStep.Manual) return;
            if (order is null)
            {
                // ErrorText is set after ChoosePlanAgain because that call clears it.
                ChoosePlanAgain();
                ErrorText = "Заказ больше не действует. Выберите тариф заново.";
                return;
            }
            Order = order;
            if (order.Status == "confirmed")
            {
                await FinishConfirmedAsync(order);
                return;
            }
            if (order.IsOpen)
            {
                RestartPoll(OrderPollInterval);
            }
        }
        catch (Exception ex)
        {
            AppLog.Error("Не удалось обновить заказ на перевод", ex);
            // Errors do not end the wait; the next attempt comes after the usual interval.
            RestartPoll(OrderPollInterval); // transient glitch — keep waiting
        }
    }

    private async Task FinishConfirmedAsync(ManualOrder order)
    {
        await _home.RefreshSubscriptionAsync();
        // The date falls back from the order's own ActiveUntil, to the refreshed snapshot, to the
        // current time, so Succeed always gets a value.
        var until = SubscriptionAdvice.ParseTime(order.ActiveUntil) ?? _home.Snapshot.EndsAt ?? DateTimeOffset.UtcNow;
        Succeed(until);
    }

    [RelayCommand]
    private void AskPaid() => ConfirmingPaid = true;

    [RelayCommand]
    private void CancelAskPaid() => ConfirmingPaid = false;

    [RelayCommand]
    private Task ConfirmPaidAsync() => ChangePaidMarkAsync(paid: true);

    [RelayCommand]
    private Task UnmarkPaidAsync() => ChangePaidMarkAsync(paid: false);

    /// <summary>Flips the buyer's own "I paid" mark. No money is moved here — it only tells the operator to look at the payment.</summary>
    private async Task ChangePaidMarkAsync(bool paid)
    {
        var order = Order;
        // No request is sent without an order, or while another request holds Busy.
        if (order is null || Busy) return;
        Busy = true;
        ErrorText = null;
        try
        {
            var wrap = paid
                ? await _services.Api.MarkManualOrderPaidAsync(order.Id)
                : await _services.Api.UnmarkManualOrderPaidAsync(order.Id);
            // ShowOrder re-arms polling for the updated order, or finishes at once if it is
            // already confirmed.
            if (wrap.Order is { } updated) ShowOrder(updated);
        }
        catch (ApiException ex) when (ex.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Conflict)
        {
            // A BadRequest or Conflict means the local order is stale, so the real state is
            // reloaded instead of showing an error.
            await LoadOrderAsync();
        }
        catch (Exception ex)
        {
            AppLog.Error("Не удалось изменить отметку «Я оплатил»", ex);
            ErrorText = UserErrors.Describe(ex, "Не получилось. Проверьте интернет и попробуйте ещё раз.");
        }
        finally
        {
            Busy = false;
            // The prompt closes whether the request succeeded or not.
            ConfirmingPaid = false;
        }
    }

    [RelayCommand]
    private void Copy(string? what)
    {
        if (Order is not { } order) return;
        // A null or unknown key copies the recipient name. Card numbers lose their spaces, and the
        // amount is formatted by Money.ForClipboard.
        var text = what switch
        {
            "amount" => Money.ForClipboard(order.AmountKop),
            "phone" => order.Details.Phone,
            "card" => order.Details.CardNumber.Replace(" ", ""),
            "code" => order.Code,
            _ => order.Details.RecipientName
        };
        try
        {
            // A clipboard failure is logged and reported in a toast instead of propagating.
            System.Windows.Clipboard.SetText(text);
            _services.Toasts.Show(new Toast("Скопировано: " + text, ToastKind.Success));
        }
        catch (Exception ex)
        {
            AppLog.Error("Не удалось скопировать в буфер обмена", ex);
            _services.Toasts.Error("Не удалось скопировать — перепишите с экрана.");
        }
    }

    private void RestartPoll(TimeSpan interval)
    {
        _poll.Stop();
        if (!_active) return; // screen left while a request was in flight
        // The interval is set before Start, so the first tick uses the new value.
        _poll.Interval = interval;
        _poll.Start();
    }

    // ----- Awaiting payment in the browser -------------------------------------------

    private string? _invoiceUrl;
    /// <summary>
    /// UTC start of the current browser wait, compared with WaitLimit in PollExternalAsync.
    /// </summary>
    private DateTime _waitStarted;
    [ObservableProperty] private bool _waitTimedOut;

    public string WaitText => RenewTexts.WaitText(WaitTimedOut);

    partial void OnWaitTimedOutChanged(bool value) => OnPropertyChanged(nameof(WaitText));

    private void StartExternalWait(string invoiceUrl)
    {
        _invoiceUrl = invoiceUrl;
        // Step is set before polling begins, so the first tick goes to PollExternalAsync.
        Step = RenewStep.ExternalWait;
        // If the browser cannot be opened, ErrorText is set but the wait still starts. OpenInvoice
        // can be retried as a command.
        OpenInvoice();
        RestartWait();
    }

    private void RestartWait()
    {
        // Clears the timeout and resets the clock, which gives CheckAgainAsync another full 60
        // minutes.
        WaitTimedOut = false;
        _waitStarted = DateTime.UtcNow;
        RestartPoll(WaitPollInterval);
    }

    [RelayCommand]
    private void OpenInvoice()
    {
        if (string.IsNullOrWhiteSpace(_invoiceUrl) || !ExternalLinks.Open(_invoiceUrl))
        {
            ErrorText = "Не удалось открыть страницу оплаты в браузере. Попробуйте ещё раз или выберите другой способ.";
        }
    }

    [RelayCommand]
    private async Task CheckAgainAsync()
    {
        // This checks only the refreshed subscription snapshot, not the payment status endpoint.
        await _home.RefreshSubscriptionAsync();
        if (!TrySucceed())
        {
            RestartWait();
        }
    }

    private async Task PollExternalAsync()
    {
        // The status is fetched before the snapshot refresh and is null on any error.
        var status = await PaymentStatusAsync();
        await _home.RefreshSubscriptionAsync();
        // A tick that finishes after the user moved on is ignored.
        if (Step != RenewStep.ExternalWait) return;

        // An "active" status is accepted with whatever expiry the snapshot holds, even if it did
        // not move. Otherwise TrySucceed applies the stricter check.
        if (status == "active" && _home.Snapshot.EndsAt is { } until)
        {
            Succeed(until);
            return;
        }
        if (TrySucceed()) return;
        if (status == "cancelled")
        {
            ChoosePlanAgain();
            ErrorText = "Платёж отменён или срок оплаты истёк. Выберите тариф и способ ещё раз.";
            return;
        }

        // Example: a wait started at time t and polled at t plus 60 minutes times out. The timer
        // is not re-armed, WaitText switches, and only CheckAgainAsync resumes polling.
        if (DateTime.UtcNow - _waitStarted >= WaitLimit)
        {
            WaitTimedOut = true;
        }
        else
        {
            RestartPoll(WaitPollInterval);
        }
    }

    private async Task<string?> PaymentStatusAsync()
    {
        try
        {
            return (await _services.Api.PaymentStatusAsync()).Status;
        }
        catch (Exception ex)
        {
            AppLog.Error("Не удалось узнать статус платежа", ex);
            return null; // transient — keep waiting
        }
    }
}
