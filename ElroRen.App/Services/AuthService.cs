using System.Net;
using ElroRen.Core.Api;
using ElroRen.Core.Models;
using ElroRen.Core.Security;

namespace ElroRen.App.Services;

/// <summary>
/// Вход по ссылке из письма. Токен, id пользователя и e-mail лежат в <see cref="SecureStore"/>;
/// клиент API берёт токен из <see cref="Token"/>.
/// </summary>
public sealed class AuthService
{
    private readonly SecureStore _store;
    private readonly ElroRenApiClient _api;
    private readonly object _gate = new();
    private string? _token;
    private string? _email;
    /// <summary>Адрес, на который последний раз отправили ссылку, — до ответа auth/me другого нет.</summary>
    private string? _pendingEmail;

    public AuthService(SecureStore store, ElroRenApiClient api)
    {
        _store = store;
        _api = api;
        // Token and e-mail are restored at construction. The user id stays only in the store.
        _token = store.Read(SecureStore.KeyJwt);
        _email = store.Read(SecureStore.KeyEmail);
        _api.AuthRejected += OnAuthRejected;
    }

    /// <summary>Вход выполнен или вышел (вызывается не обязательно в потоке UI).</summary>
    public event Action? AuthChanged;

    /// <summary>Сервер отверг текущий токен (вызывается не обязательно в потоке UI).</summary>
    public event Action? SessionExpired;

    public string? Token => _token;

    public bool IsAuthenticated => !string.IsNullOrEmpty(_token);

    public string? CurrentEmail => _email;

    /// <summary>Просит ссылку для входа; если такого аккаунта нет — регистрирует его, письмо придёт то же.</summary>
    public async Task SendMagicLinkAsync(string email)
    {
        // Stored in trimmed form, since the same value becomes the pending address.
        email = email.Trim();
        try
        {
            await _api.LoginAsync(new LoginRequest(email));
        }
        catch (ApiException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            await _api.RegisterAsync(new RegisterRequest(email));
        }
        // Remembered only after a request succeeded.
        _pendingEmail = email;
    }

    /// <summary>Обменивает токен из письма на сессию.</summary>
    public async Task<bool> VerifyTokenAsync(string token)
    {
        if (string.IsNullOrWhiteSpace(token)) return false;
        return await AcceptAsync(await _api.VerifyAsync(new VerifyRequest(token.Trim())));
    }

    /// <summary>
    /// Ссылка, с которой открыли приложение: <c>…?token=…</c> из письма — auth/verify,
    /// ссылка передачи с сайта (<c>…handoff…?token=…</c> или <c>?handoff=…</c>) — auth/handoff/exchange.
    /// </summary>
    /// <returns>false — в ссылке нет токена или сервер его не принял.</returns>
    public async Task<bool> HandleDeepLinkAsync(string uri)
    {
        // A string that is not an absolute URI returns false without a network call.
        if (!Uri.TryCreate(uri.Trim(), UriKind.Absolute, out var link)) return false;
        var query = ParseQuery(link.Query);
        var handoff = query.GetValueOrDefault("handoff");
        // handoff wins over token. Example: ?handoff=a&token=b exchanges "a".
        var token = handoff ?? query.GetValueOrDefault("token");
        if (string.IsNullOrWhiteSpace(token)) return false;

        var isHandoff = handoff is not null ||
                        (link.Host + link.AbsolutePath).Contains("handoff", StringComparison.OrdinalIgnoreCase);
        var response = isHandoff
            ? await _api.HandoffExchangeAsync(new HandoffExchangeRequest(token))
            : await _api.VerifyAsync(new VerifyRequest(token));
        return await AcceptAsync(response);
    }

    /// <summary>Обновляет e-mail из auth/me. Без сети остаётся сохранённый.</summary>
    public async Task LoadMeAsync()
    {
        try
        {
            if (await _api.MeAsync() is { Email: { Length: > 0 } email }) SetEmail(email);
        }
        catch (Exception ex)
        {
            // 401 уже обработан через AuthRejected
            AppLog.Error("Не удалось загрузить профиль", ex);
        }
    }

    public void Logout()
    {
        Clear();
        AuthChanged?.Invoke();
    }

    private async Task<bool> AcceptAsync(VerifyResponse? response)
    {
        // Nothing is stored unless the response is Ok and carries a non-empty JWT.
        if (response is not { Ok: true, Jwt: { Length: > 0 } jwt }) return false;
        lock (_gate)
        {
            _store.Write(SecureStore.KeyJwt, jwt);
            // With no user id, the previous account's id is deleted rather than kept.
            if (response.UserId is { } userId) _store.Write(SecureStore.KeyUserId, userId);
            else _store.Delete(SecureStore.KeyUserId);
            _token = jwt;
        }
        // адрес прошлой учётки новой не подходит
        SetEmail(_pendingEmail);
        // A non-empty e-mail from auth/me replaces the pending address. Failures are only logged,
        // so the login still succeeds.
        await LoadMeAsync();
        // Raised after the e-mail has settled, so listeners read the final address.
        AuthChanged?.Invoke();
        return true;
    }

    private void SetEmail(string? email)
    {
        lock (_gate)
        {
            _email = email;
            if (email is null) _store.Delete(SecureStore.KeyEmail);
            else _store.Write(SecureStore.KeyEmail, email);
        }
    }

    private void Clear()
    {
        lock (_gate)
        {
            _token = null;
            _email = null;
            _store.Delete(SecureStore.KeyJwt);
            _store.Delete(SecureStore.KeyUserId);
            _store.Delete(SecureStore.KeyEmail);
        }
    }

    /// <summary>401 на текущий токен: сессии больше нет. Ответ на старый токен после нового входа не считается.</summary>
    private void OnAuthRejected(string? rejected)
    {
        lock (_gate)
        {
            if (rejected is null || rejected != _token) return;
            // Unlike Logout, the stored e-mail is kept.
            _token = null;
            _store.Delete(SecureStore.KeyJwt);
            _store.Delete(SecureStore.KeyUserId);
        }
        // Raised outside the lock.
        SessionExpired?.Invoke();
    }

    private static Dictionary<string, string> ParseQuery(string query)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=');
            // Pairs without "=" or with an empty key are skipped, and a later duplicate wins.
            // Example: "?Token=a%40b" gives token "a@b". UnescapeDataString leaves "+" as is.
            if (eq > 0) result[Uri.UnescapeDataString(pair[..eq])] = Uri.UnescapeDataString(pair[(eq + 1)..]);
        }
        return result;
    }
}
