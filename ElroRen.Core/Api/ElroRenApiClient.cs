/*
 * Wraps the backend's REST endpoints as typed async calls. Each public method fixes a relative
 * path, an HTTP verb and whether a bearer token is attached, then goes through GetAsync or
 * PostAsync, which build the message with NewRequest and send it with SendAsync. Every request
 * carries the device headers, and Authorization is added only when auth is requested and the token
 * provider returns a non-blank value. SendAsync turns a non-success status into ApiException,
 * raising AuthRejected first on a 401 that carried a token. Transport failures and timeouts become
 * ApiNetworkException, while the caller's own cancellation propagates unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ElroRen.Core.Models;

namespace ElroRen.Core.Api;

/// <summary>
/// HTTP client for the ElroRen backend.
/// <para>
/// Identity headers (<c>X-Device-Id</c>, <c>X-Device-Name</c>, <c>X-Device-Platform</c>) are attached to
/// <b>every</b> request — including <c>/auth/*</c>, <c>/servers*</c> and <c>/speedtest*</c>.
/// </para>
/// </summary>
public sealed class ElroRenApiClient
{
    /// <summary>
    /// The trailing slash matters because endpoint paths are relative with no leading slash, so
    /// "auth/me" resolves to ".../api/auth/me"; without the slash, standard URI resolution would
    /// replace the "api" segment.
    /// </summary>
    public const string DefaultBaseUrl = "https://api.vpn-service.example/api/";

    private readonly HttpClient _http;
    private readonly DeviceIdentity _device;
    /// <summary>
    /// Called each time an authenticated request is built, so a new token takes effect without
    /// rebuilding the client; null or blank means the request goes out without Authorization.
    /// </summary>
    private readonly Func<string?> _jwtProvider;

    /// <summary>Raised for 401 responses so the caller can drop a stale token + move to Login state.
    /// Forwards the rejected bearer token so the recipient can tell whether the rejected token is
    /// still the current one. Not raised when the request carried no token.</summary>
    public event Action<string?>? AuthRejected;

    public ElroRenApiClient(HttpClient http, DeviceIdentity device, Func<string?> jwtProvider)
    {
        _http = http;
        _device = device;
        _jwtProvider = jwtProvider;
        // A caller-supplied HttpClient keeps its own base address; the default is applied only
        // when none is set.
        if (_http.BaseAddress is null)
        {
            _http.BaseAddress = new Uri(DefaultBaseUrl);
        }
    }

    /// <summary>Creates a new client with an owned HttpClient. opts into auto-decompression.</summary>
    public static ElroRenApiClient Create(DeviceIdentity device, Func<string?> jwtProvider, string? baseUrl = null)
    {
        var handler = new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.All
        };
        // When this 30-second timeout expires, the call fails with TaskCanceledException while the
        // caller's token is not cancelled, which SendAsync reports as ApiNetworkException.
        var http = new HttpClient(handler)
        {
            BaseAddress = new Uri(baseUrl ?? DefaultBaseUrl),
            Timeout = TimeSpan.FromSeconds(30)
        };
        return new ElroRenApiClient(http, device, jwtProvider);
    }

    // ── endpoints ─────────────────────────────────────────────────────────

    public Task<GenericOk?> RegisterAsync(RegisterRequest body, CancellationToken ct = default)
        => PostAsync<RegisterRequest, GenericOk>("auth/register", body, auth: false, ct);

    public Task<GenericOk?> LoginAsync(LoginRequest body, CancellationToken ct = default)
        => PostAsync<LoginRequest, GenericOk>("auth/login", body, auth: false, ct);

    public Task<VerifyResponse?> VerifyAsync(VerifyRequest body, CancellationToken ct = default)
        => PostAsync<VerifyRequest, VerifyResponse>("auth/verify", body, auth: false, ct);

    public Task<VerifyResponse?> HandoffExchangeAsync(HandoffExchangeRequest body, CancellationToken ct = default)
        => PostAsync<HandoffExchangeRequest, VerifyResponse>("auth/handoff/exchange", body, auth: false, ct);

    public Task<MeResponse?> MeAsync(CancellationToken ct = default)
        => GetAsync<MeResponse>("auth/me", ct, auth: true);

    public Task<SubscriptionWrap?> MySubscriptionAsync(CancellationToken ct = default)
        => GetAsync<SubscriptionWrap>("me/subscription", ct, auth: true);

    public Task<List<PublicPlan>?> PlansAsync(CancellationToken ct = default)
        => GetAsync<List<PublicPlan>>("plans", ct, auth: false);

    public Task<List<PublicServer>?> ServersAsync(CancellationToken ct = default)
        => GetAsync<List<PublicServer>>("servers", ct, auth: true);

    /// <summary>
    /// Escaping keeps the id inside one path segment, so "a/b" is sent as "a%2Fb" rather than
    /// adding a segment.
    /// </summary>
    public Task<ConnectionInfo?> ConnectAsync(string serverId, CancellationToken ct = default)
        => GetAsync<ConnectionInfo>($"servers/{Uri.EscapeDataString(serverId)}/connect", ct, auth: true);

    public Task<AppVersionInfo?> AppVersionAsync(string platform = "windows", CancellationToken ct = default)
        => GetAsync<AppVersionInfo>($"app/version?platform={Uri.EscapeDataString(platform)}", ct, auth: false);

    public Task<DiagnosticsBatchResponse?> SendDiagnosticsAsync(DiagnosticsBatch body, CancellationToken ct = default)
        => PostAsync<DiagnosticsBatch, DiagnosticsBatchResponse>("diagnostics/batch", body, auth: true, ct);

    public Task<List<SpeedTarget>?> SpeedTargetsAsync(CancellationToken ct = default)
        => GetAsync<List<SpeedTarget>>("speedtest/targets", ct, auth: true);

    public Task<GenericOk?> SubmitSpeedResultAsync(SpeedResultSubmit body, CancellationToken ct = default)
        => PostAsync<SpeedResultSubmit, GenericOk>("speedtest/results", body, auth: true, ct);

    /// <summary>
    /// The limit is inserted as given with no range check.
    /// </summary>
    public Task<List<SpeedHistoryItem>?> SpeedHistoryAsync(int limit = 50, CancellationToken ct = default)
        => GetAsync<List<SpeedHistoryItem>>($"speedtest/history?limit={limit}", ct, auth: true);

    // ── Billing ──────────────────────────────────────────────────────────

    public Task<PaymentMethodsWrap?> PaymentMethodsAsync(CancellationToken ct = default)
        => GetAsync<PaymentMethodsWrap>("billing/methods", ct, auth: false);

    public Task<CheckoutResponse?> CheckoutAsync(CheckoutRequest body, CancellationToken ct = default)
        => PostAsync<CheckoutRequest, CheckoutResponse>("subscriptions/checkout", body, auth: true, ct);

    public Task<PaymentStatusInfo?> PaymentStatusAsync(CancellationToken ct = default)
        => GetAsync<PaymentStatusInfo>("me/payment-status", ct, auth: true);

    public Task<ManualOrderWrap?> ManualOrderAsync(CancellationToken ct = default)
        => GetAsync<ManualOrderWrap>("me/manual-order", ct, auth: true);

    /// <summary>
    /// An empty anonymous object serialises as "{}", so the POST carries an empty JSON object as
    /// its body.
    /// </summary>
    public Task<ManualOrderWrap?> MarkManualOrderPaidAsync(string orderId, CancellationToken ct = default)
        => PostAsync<object, ManualOrderWrap>($"me/manual-order/{Uri.EscapeDataString(orderId)}/paid", new { }, auth: true, ct);

    public Task<ManualOrderWrap?> UnmarkManualOrderPaidAsync(string orderId, CancellationToken ct = default)
        => PostAsync<object, ManualOrderWrap>($"me/manual-order/{Uri.EscapeDataString(orderId)}/unpaid", new { }, auth: true, ct);

    // ── plumbing ──────────────────────────────────────────────────────────

    private async Task<T?> GetAsync<T>(string path, CancellationToken ct, bool auth = true)
    {
        // The request is disposed only after SendAsync has fully read the response, so disposing
        // it here does not cut off the body.
        using var req = NewRequest(HttpMethod.Get, path, auth);
        return await SendAsync<T>(req, ct).ConfigureAwait(false);
    }

    private async Task<TResp?> PostAsync<TReq, TResp>(string path, TReq body, bool auth, CancellationToken ct)
    {
        using var req = NewRequest(HttpMethod.Post, path, auth);
        // Serialising with the shared Json.Options keeps request bodies consistent with how
        // responses are read.
        req.Content = JsonContent.Create(body, options: Json.Options);
        return await SendAsync<TResp>(req, ct).ConfigureAwait(false);
    }

    private HttpRequestMessage NewRequest(HttpMethod method, string path, bool auth)
    {
        var req = new HttpRequestMessage(method, path);
        // TryAddWithoutValidation skips header format checks, so DeviceIdentity values are sent
        // exactly as they are.
        req.Headers.TryAddWithoutValidation("X-Device-Id", _device.DeviceId);
        req.Headers.TryAddWithoutValidation("X-Device-Name", _device.DeviceName);
        req.Headers.TryAddWithoutValidation("X-Device-Platform", _device.Platform);
        if (auth)
        {
            // The token is fetched when the message is built, not when it is sent.
            var jwt = _jwtProvider();
            if (!string.IsNullOrWhiteSpace(jwt))
            {
                req.Headers.TryAddWithoutValidation("Authorization", $"Bearer {jwt}");
            }
        }
        return req;
    }

    private async Task<T?> SendAsync<T>(HttpRequestMessage req, CancellationToken ct)
    {
        // Initialised so the JsonException handler always has a value; by the time JSON is read,
        // it holds the real response status.
        HttpStatusCode status = HttpStatusCode.OK;
        try
        {
            // ResponseHeadersRead returns once headers arrive and the body is streamed afterwards,
            // so read failures can surface later as IOException or HttpRequestException and are
            // caught below.
            using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            status = resp.StatusCode;
            if (!resp.IsSuccessStatusCode)
            {
                // The body is read before throwing so ApiException carries the server's error
                // text; SafeReadAsync returns "" on failure so a broken read does not hide the
                // status error.
                var raw = await SafeReadAsync(resp, ct).ConfigureAwait(false);
                if (status == HttpStatusCode.Unauthorized)
                {
                    // Listeners run synchronously before the caller sees the exception, so a stale
                    // token can be dropped before any retry.
                    NotifyAuthRejected(req);
                }
                throw new ApiException(status, raw);
            }
            // Always use the shared Json.Options so the configured converters are honoured.
            var ok = await resp.Content.ReadFromJsonAsync<T>(Json.Options, ct).ConfigureAwait(false);
            // A body of literal JSON null deserialises to null and is reported as a failed call
            // with the success status code.
            if (ok is null)
            {
                throw new ApiException(status, "", "Пустой ответ сервера");
            }
            return ok;
        }
        catch (HttpRequestException httpEx)
        {
            throw new ApiNetworkException(httpEx);
        }
        catch (IOException ioEx)
        {
            throw new ApiNetworkException(ioEx);
        }
        catch (TaskCanceledException tce) when (!ct.IsCancellationRequested)
        {
            throw new ApiNetworkException(tce);
        }
        catch (JsonException jex)
        {
            // Response was not a valid JSON document at all (truncated body, HTML error page, etc).
            throw new ApiException(status, jex.Message, ApiException.UnexpectedResponseText);
        }
    }

    private void NotifyAuthRejected(HttpRequestMessage req)
    {
        // Extract the bearer token from the request header to tell the recipient *what* we sent.
        string? jwt = req.Headers.Authorization?.Parameter;
        // The token comes from the rejected request itself, not the provider, because the provider
        // may already return a newer token; requests sent without a token raise nothing.
        if (!string.IsNullOrWhiteSpace(jwt))
        {
            AuthRejected?.Invoke(jwt);
        }
    }

    /// <summary>
    /// Any exception while reading the body, including cancellation, yields an empty string so the
    /// caller can still throw its status-based error.
    /// </summary>
    private static async Task<string> SafeReadAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        try
        {
            return await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            return "";
        }
    }
}
