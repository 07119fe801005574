/*
 * Prepares the machine when the service starts, then serves IPC requests until the host stops. It
 * removes a leftover tunnel service named "melvotro0", kills leftover trusttunnel_client processes
 * and hardens the program's directories. It then asks the VPN manager to resume the saved session
 * and runs the IPC server. A failure in any preparation step is only logged, and startup
 * continues.
 */
using ElroRen.Service.Cores.Native;
using ElroRen.Service.Ipc;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Diagnostics;

namespace ElroRen.Service;

/// <summary>
/// Фоновая часть службы: failsafe-очистка при старте, авто-возобновление сессии и IPC-сервер.
/// Управление туннелем — в <see cref="VpnManager"/>.
/// </summary>
public class Worker : BackgroundService
{
    private readonly IpcServer _ipcServer;
    private readonly VpnManager _manager;
    private readonly ILogger<Worker> _logger;

    public Worker(IpcServer ipcServer, VpnManager manager, ILogger<Worker> logger)
    {
        _ipcServer = ipcServer;
        _manager = manager;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("ElroRen.Service запущена, слушаю IPC");

        // Failsafe: убираем оставшуюся от прошлого запуска туннель-службу.
        try
        {
            new WireGuardServiceManager(_logger).Remove("melvotro0", true);
        }
        catch (Exception exc)
        {
            _logger.LogWarning(exc, "Failsafe-очистка туннель-службы не удалась");
        }

        // Failsafe: убиваем осиротевшие процессы ядра.
        foreach (var name in new[] { "trusttunnel_client" })
        {
            try
            {
                foreach (var p in Process.GetProcessesByName(name))
                {
                    _logger.LogInformation("Failsafe: убиваю осиротевший {Name} pid={Pid}", name, p.Id);
                    // Each process is killed with its tree and given up to 5 s to exit; its handle
                    // is disposed either way.
                    try { p.Kill(entireProcessTree: true); p.WaitForExit(5000); }
                    finally { p.Dispose(); }
                }
            }
            catch (Exception exc)
            {
                _logger.LogWarning(exc, "Failsafe-очистка {Name} не удалась", name);
            }
        }

        // Защищаем каталоги до возобновления сохранённой сессии.
        try
        {
            SecureDirectories.HardenAll(_logger);
        }
        catch (Exception exc)
        {
            // Logged as an error only; startup continues.
            _logger.LogError(exc, "Не удалось защитить %ProgramData%\\ElroRen — конфиги туннелей писаться не будут");
        }

        // Авто-возобновление сохранённой сессии после перезапуска службы.
        _manager.ResumeSavedSession();

        try
        {
            // When stoppingToken cancels, the resulting OperationCanceledException ends the
            // service with a log line; other exceptions leave ExecuteAsync.
            await _ipcServer.RunAsync(stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("ElroRen.Service останавливается");
        }
    }
}
