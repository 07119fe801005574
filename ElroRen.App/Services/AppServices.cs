/*
 * The services created at startup and passed to RootViewModel. Every property is required and
 * init-only, so all seven must be set in the initializer and cannot be swapped afterwards.
 */
using ElroRen.App.Ipc;
using ElroRen.App.Telemetry;
using ElroRen.Core.Api;

namespace ElroRen.App.Services;

/// <summary>Службы приложения, которые получают модели представления.</summary>
public sealed class AppServices
{
    public required AuthService Auth { get; init; }
    public required SettingsStore Settings { get; init; }
    public required ToastCenter Toasts { get; init; }
    public required IpcClient Ipc { get; init; }
    public required ElroRenApiClient Api { get; init; }
    public required DiagnosticsService Diagnostics { get; init; }
    public required UpdateService Update { get; init; }
}
