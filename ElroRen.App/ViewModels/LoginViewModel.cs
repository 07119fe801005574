/*
 * Drives the sign-in screen: it checks the typed email's format, asks AuthService to send a
 * sign-in link, then switches to a sent state with a one-minute resend countdown. From that state
 * the user can open their web mail, resend once the countdown ends, go back and change the
 * address, or paste the link or token by hand. Each command clears ErrorText first and wraps its
 * awaited AuthService call in IsBusy, which is reset in finally. The partial change hooks at the
 * end re-raise notifications for the computed properties, so bound views stay current.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElroRen.App.Services;

namespace ElroRen.App.ViewModels
{
    /// <summary>
    /// Экран входа. После отправки формы показывается «как по почте»: две кнопки
    /// (открыть в браузере, прислать снова).
    /// </summary>
    public sealed partial class LoginViewModel : ObservableObject
    {
        /// <summary>
        /// Seconds the resend option stays locked after a successful send.
        /// </summary>
        private const int ResendDelaySeconds = 60;
        private static readonly TimeSpan Tick = TimeSpan.FromSeconds(1);

        private readonly AuthService _auth;
        private readonly DispatcherTimer _resendTimer;

        public LoginViewModel(AuthService auth)
        {
            _auth = auth;
            // A DispatcherTimer ties to the constructing thread's dispatcher, so Tick and the
            // property changes it triggers run on that thread.
            _resendTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = Tick };
            _resendTimer.Tick += (_, _) => CountDown();
        }

        [ObservableProperty] private string _email = "";
        [ObservableProperty] private string? _emailError;
        [ObservableProperty] private string _manualLink = "";
        [ObservableProperty] private bool _isBusy;
        [ObservableProperty] private bool _linkSent;
        [ObservableProperty] private bool _manualOpen;
        [ObservableProperty] private string? _sentTo;
        [ObservableProperty] private string? _errorText;
        [ObservableProperty] private int _resendSecondsLeft;

        public string SentText => "Письмо отправлено на " + SentTo;

        /// <summary>Под вторую кнопку кладём обратный отсчёт, чтобы пользователь
        /// не долбил SMTP-провайдера.</summary>
        public string ResendText =>
            ResendSecondsLeft > 0
                ? $"Отправить ещё раз · {ResendSecondsLeft / ResendDelaySeconds}:{ResendSecondsLeft % ResendDelaySeconds:00}"
                : "Отправить ещё раз";

        /// <summary>
        /// ResendAsync checks this itself, so invoking it during the countdown or while a request
        /// runs does nothing.
        /// </summary>
        public bool CanResend => ResendSecondsLeft == 0 && !IsBusy;

        /// <summary>Адрес в веб-почте; <c>null</c>, если провайдер неизвестен.</summary>
        public string? WebMailUrl => ExternalLinks.WebMailFor(SentTo);

        /// <summary>
        /// The sending label shows only on the form; a resend from the sent state leaves this text
        /// unchanged.
        /// </summary>
        public string SendButtonText => IsBusy && !LinkSent ? "Отправляем…" : "Прислать ссылку для входа";

        public void ShowError(string text)
        {
            ErrorText = text;
        }

        /// <summary>
        /// Пользователь уже был внутри. Словами про ссылку и письмо здесь говорить не о чем.
        /// </summary>
        public void ShowSessionExpired()
        {
            // Reset clears ErrorText, so the message has to be set after it.
            Reset();
            ErrorText = "Сессия истекла — войдите заново";
        }

        public void Reset()
        {
            ErrorText = null;
            EmailError = null;
            LinkSent = false;
            ManualOpen = false;
            ManualLink = "";
            StopCountdown();
        }

        [RelayCommand]
        private async Task SendLinkAsync()
        {
            ErrorText = null;

            // The format check trims the address; the untrimmed Email is what AuthService
            // receives.
            EmailError = LooksLikeEmail(Email)
                ? null
                : "Проверьте адрес: в нём должны быть @ и домен, например user@mail.example";
            if (EmailError != null) return;

            IsBusy = true;
            try
            {
                await _auth.SendMagicLinkAsync(Email);
                // These run only after the send succeeds, so a failed send changes neither SentTo
                // nor LinkSent.
                SentTo = Email.Trim();
                LinkSent = true;
                StartCountdown();
            }
            catch (Exception ex)
            {
                AppLog.Error("Не удалось отправить ссылку для входа", ex);
                ErrorText = UserErrors.Describe(ex, "Не удалось отправить письмо. Проверьте интернет и попробуйте ещё раз.");
            }
            finally
            {
                // In finally, so the busy state ends on failure too and CanResend is re-evaluated.
                IsBusy = false;
            }
        }

        [RelayCommand]
        private Task ResendAsync()
        {
            // Returning a completed task keeps the command awaitable when resend is not allowed.
            return CanResend ? SendLinkAsync() : Task.CompletedTask;
        }

        [RelayCommand]
        private void ChangeEmail()
        {
            // Unlike Reset, keeps Email and ManualLink, so the user edits the address in place.
            LinkSent = false;
            ManualOpen = false;
            ErrorText = null;
            StopCountdown();
        }

        [RelayCommand]
        private void OpenWebMail()
        {
            var url = WebMailUrl;
            // With an unknown provider the URL is null and nothing happens; the error appears only
            // when opening the URL fails.
            if (url != null && !ExternalLinks.Open(url))
                ErrorText = "Не удалось открыть браузер. Откройте почту вручную.";
        }

        [RelayCommand]
        private void ToggleManual()
        {
            ManualOpen = !ManualOpen;
        }

        [RelayCommand]
        private async Task SubmitManualAsync()
        {
            ErrorText = null;
            IsBusy = true;

            try
            {
                var input = ManualLink.Trim();
                // Input containing a scheme separator is handled as a full link; anything else
                // goes through as a bare token.
                var ok = input.Contains("://")
                    ? await _auth.HandleDeepLinkAsync(input)
                    : await _auth.VerifyTokenAsync(input);

                // A false result without an exception still means the sign-in did not go through.
                if (!ok)
                    ErrorText = "Не удалось войти по этой ссылке. Скопируйте её из письма целиком или запросите новую.";
            }
            catch (Exception ex)
            {
                AppLog.Error("Не удалось войти по вставленной ссылке", ex);
                ErrorText = UserErrors.Describe(ex, "Не удалось войти по этой ссылке. Запросите новую.");
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>Только проверка формата. Есть ли ящик — узнаётся по ссылке из письма,
        /// а не по проверке на лету: проверка не даёт точности и замедляет отправку.</summary>
        private static bool LooksLikeEmail(string? value)
        {
            var email = value?.Trim() ?? "";
            var at = email.IndexOf('@');
            return at > 0
                   && at == email.LastIndexOf('@')
                   && email.IndexOf('.', at) > at + 1
                   && !email.EndsWith('.');
        }

        // ---- Повторная отправка ----

        private void StartCountdown()
        {
            // Setting the count before starting the timer makes the first tick see 60.
            ResendSecondsLeft = ResendDelaySeconds;
            _resendTimer.Start();
        }

        private void StopCountdown()
        {
            _resendTimer.Stop();
            ResendSecondsLeft = 0;
        }

        private void CountDown()
        {
            // At 1 the timer stops and the count drops to 0 instead of decrementing, so 60 ticks
            // after StartCountdown, CanResend becomes true and ResendText loses its timer.
            if (ResendSecondsLeft <= 1)
                StopCountdown();
            else
                ResendSecondsLeft--;
        }

        /// <summary>
        /// Typing clears the format error right away instead of waiting for the next send.
        /// </summary>
        partial void OnEmailChanged(string value) => EmailError = null;
        partial void OnIsBusyChanged(bool value) { OnPropertyChanged(nameof(CanResend)); OnPropertyChanged(nameof(SendButtonText)); }
        partial void OnSentToChanged(string? value) { OnPropertyChanged(nameof(SentText)); OnPropertyChanged(nameof(WebMailUrl)); }
        partial void OnResendSecondsLeftChanged(int value) { OnPropertyChanged(nameof(ResendText)); OnPropertyChanged(nameof(CanResend)); }
    }
}
