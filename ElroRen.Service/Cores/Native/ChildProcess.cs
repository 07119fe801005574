/*
 * Runs an external executable with redirected stdin, stdout and stderr, and mirrors every output
 * line to the ILogger, to a per-tag log file and to LineReceived subscribers. Start opens the log,
 * wires the output and exit handlers, then starts the process. Stop kills the whole process tree,
 * disposes it and closes the log. Exited fires only for exits not caused by Stop, which the
 * volatile _stopping flag signals to the exit handler running on another thread. The exit code is
 * published through an interlocked long, so readers on any thread see either the sentinel or the
 * latest code.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace ElroRen.Service.Cores.Native;

/// <summary>Запуск ядра как обычного процесса с перехватом вывода в логгер.</summary>
internal sealed class ChildProcess : IDisposable
{
    private readonly ILogger _logger;
    private readonly string _tag;
    private readonly string? _logDir;

    private const long MaxLogBytes = 1_000_000;
    private const long KeepLogTailBytes = 500_000;

    private Process? _proc;
    private StreamWriter? _logFile;
    private readonly object _logLock = new();
    /// <summary>
    /// long.MinValue lies outside the int range, so it can never be confused with a real exit code
    /// stored in the long field.
    /// </summary>
    private const long NoExitCode = long.MinValue;
    private long _exitCode = NoExitCode;
    private string? _resolvedLogDir;
    private volatile bool _stopping;

    public ChildProcess(ILogger logger, string tag, string? logDir = null)
    {
        _logger = logger;
        _tag = tag;
        _logDir = logDir;
    }

    public event Action<int>? Exited;
    public event Action<string>? LineReceived;

    public bool IsRunning => _proc is { HasExited: false };
    public int? ExitCode => Interlocked.Read(ref _exitCode) is var c && c != NoExitCode ? (int)c : null;

    /// <summary>
    /// The directory is resolved on first use and cached, so EnsureLogs runs at most once per
    /// instance when no directory was passed in.
    /// </summary>
    private string LogDirectory() =>
        _resolvedLogDir ??= _logDir ?? SecureDirectories.EnsureLogs(_logger);

    public void Start(string exePath, IReadOnlyList<string> args, string? workingDir = null)
    {
        if (!File.Exists(exePath))
            throw new FileNotFoundException($"{_tag}: бинарь ядра не найден: {exePath}");

        // Cleared before the new process starts, so ExitCode does not report the previous run
        // while this one is alive.
        Interlocked.Exchange(ref _exitCode, NoExitCode);
        OpenLog(exePath + " " + string.Join(' ', args));

        var psi = new ProcessStartInfo
        {
            FileName = exePath,
            WorkingDirectory = workingDir ?? Path.GetDirectoryName(exePath)!,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // ArgumentList passes each entry as one argument and quotes it as needed, so values with
        // spaces stay intact.
        foreach (var a in args) psi.ArgumentList.Add(a);

        // EnableRaisingEvents is required for the Exited handler below to be called.
        var proc = new Process { StartInfo = psi, EnableRaisingEvents = true };

        proc.OutputDataReceived += (_, e) => { if (e.Data is not null) Handle("out", e.Data); };
        proc.ErrorDataReceived += (_, e) => { if (e.Data is not null) Handle("err", e.Data); };
        proc.Exited += (_, _) =>
        {
            int code = SafeExitCode(proc);
            Interlocked.Exchange(ref _exitCode, code);
            _logger.LogInformation("[{Tag}] процесс завершился, код {Code}", _tag, code);
            WriteLog("exit", $"код {code}");
            // During Stop this is skipped, so subscribers hear only unexpected exits, while the
            // code is still stored and logged.
            if (!_stopping)
                Exited?.Invoke(code);
        };

        proc.Start();
        // Asynchronous line reading can begin only after Start. The handlers were attached
        // beforehand, so early lines reach them.
        proc.BeginOutputReadLine();
        proc.BeginErrorReadLine();
        _proc = proc;
        _logger.LogInformation("[{Tag}] запущен pid={Pid}: {Exe}", _tag, proc.Id, exePath);
    }

    private void Handle(string stream, string line)
    {
        _logger.LogInformation("[{Tag}] {Line}", _tag, line);
        WriteLog(stream, line);
        // Subscriber exceptions are swallowed, so one throwing handler cannot break the
        // output-reading callback.
        try { LineReceived?.Invoke(line); } catch { }
    }

    /// <summary>Запись строки в stdin ядра.</summary>
    public async Task WriteLineAsync(string line, CancellationToken ct = default)
    {
        var proc = _proc;
        // Does nothing when no process was started or it has already exited.
        if (proc is { HasExited: false })
            await proc.StandardInput.WriteLineAsync(line.AsMemory(), ct).ConfigureAwait(false);
    }

    public void Stop(TimeSpan timeout)
    {
        var proc = _proc;
        if (proc is null) return;
        // Set before Kill, so the exit handler triggered by the kill does not raise Exited.
        _stopping = true;
        try
        {
            if (!proc.HasExited)
            {
                proc.Kill(entireProcessTree: true);
                // Waits at most the given timeout. The result is ignored, and cleanup below runs
                // either way.
                proc.WaitForExit((int)timeout.TotalMilliseconds);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[{Tag}] ошибка остановки процесса", _tag);
        }
        finally
        {
            // Clearing _proc and closing the log in finally leaves the instance ready for another
            // Start even when killing threw.
            proc.Dispose();
            _proc = null;
            _stopping = false;
            lock (_logLock) { _logFile?.Dispose(); _logFile = null; }
        }
    }

    private void OpenLog(string header)
    {
        try
        {
            lock (_logLock)
            {
                _logFile?.Dispose();
                var path = Path.Combine(LogDirectory(), _tag + ".log");
                TrimLogTail(path);
                // Append mode keeps earlier runs in the file. AutoFlush pushes each line out at
                // once instead of waiting for a buffer to fill.
                _logFile = new StreamWriter(path, append: true) { AutoFlush = true };
                _logFile.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [start] {header}");
            }
        }
        catch { }
    }

    /// <summary>Обрезает лог до последних KeepLogTailBytes, когда он перевалил MaxLogBytes.</summary>
    private static void TrimLogTail(string path)
    {
        var info = new FileInfo(path);
        // Example: a 1,200,000-byte file exceeds MaxLogBytes, so its last 500,000 bytes are read.
        // Everything up to and including their first newline is dropped, so the file starts on a
        // whole line. If that tail has no newline, IndexOf gives -1 and the whole tail is kept.
        if (!info.Exists || info.Length <= MaxLogBytes) return;
        byte[] tail;
        using (var src = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            // The length check above guarantees the file is longer than KeepLogTailBytes, so this
            // seek stays within it.
            src.Seek(-KeepLogTailBytes, SeekOrigin.End);
            tail = new byte[KeepLogTailBytes];
            src.ReadExactly(tail);
        }
        int firstLine = Array.IndexOf(tail, (byte)'\n') + 1;
        File.WriteAllBytes(path, tail[firstLine..]);
    }

    private void WriteLog(string stream, string line)
    {
        try
        {
            lock (_logLock)
            {
                var text = $"{DateTime.Now:HH:mm:ss.fff} [{stream}] {line}";
                // Если лог не открыт (или уже закрыт Stop), дописываем строку, не держа файл, чтобы не потерять вывод.
                if (_logFile is null) File.AppendAllText(Path.Combine(LogDirectory(), _tag + ".log"), text + Environment.NewLine);
                else _logFile.WriteLine(text);
            }
        }
        catch { }
    }

    private static int SafeExitCode(Process p)
    {
        // Reports -1 when the exit code cannot be read.
        try { return p.ExitCode; } catch { return -1; }
    }

    /// <summary>
    /// Gives the killed process tree up to five seconds to exit.
    /// </summary>
    public void Dispose() => Stop(TimeSpan.FromSeconds(5));
}
