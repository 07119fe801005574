/*
 * Checks that a ChildProcess output line still being logged when Stop is called ends up in
 * core.log, and that no descriptor for that file stays open after Dispose. The LineGate logger
 * blocks on that one line, which lets the test call Stop in the middle of handling it. The test
 * needs /bin/sh and /proc, so it runs only on Linux.
 */
using ElroRen.Service.Cores.Native;
using Microsoft.Extensions.Logging;

namespace ElroRen.Tests.Service;

public class ChildProcessTests
{
    /// <summary>Логгер, который держит строку вывода процесса, пока тест не отпустит.</summary>
    private sealed class LineGate : ILogger
    {
        /// <summary>
        /// Entered is set when the gated line reaches the logger; Release lets the logger return.
        /// </summary>
        public readonly ManualResetEventSlim Entered = new(), Release = new();

        public void Log<TState>(LogLevel level, EventId id, TState state, Exception? ex, Func<TState, Exception?, string> format)
        {
            // Only the line ending in "поздняя" is held; every other log call returns at once.
            if (!format(state, ex).EndsWith("поздняя")) return;
            Entered.Set();
            // Waits at most 10 s, so the test cannot hang if Release is never set.
            Release.Wait(TimeSpan.FromSeconds(10));
        }

        public bool IsEnabled(LogLevel level) => true;
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
    }

    [Fact]
    public async Task Output_line_handled_after_stop_leaves_no_log_file_open()
    {
        var dir = Directory.CreateTempSubdirectory("elroren-child-").FullName;
        var gate = new LineGate();
        var proc = new ChildProcess(gate, "core", dir);
        var received = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        proc.LineReceived += _ => received.TrySetResult();

        proc.Start("/bin/sh", ["-c", "echo поздняя; exec sleep 30"]);
        Assert.True(gate.Entered.Wait(TimeSpan.FromSeconds(10)));
        proc.Stop(TimeSpan.FromSeconds(1));
        gate.Release.Set();
        // LineReceived firing shows handling of the held line finished after Stop.
        await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        proc.Dispose();

        var log = Path.Combine(dir, "core.log");
        // Each /proc/self/fd entry links to an open file of this process; none may point at
        // core.log.
        Assert.DoesNotContain(Directory.GetFiles("/proc/self/fd"), fd => new FileInfo(fd).LinkTarget == log);
        Assert.EndsWith("[out] поздняя", File.ReadAllLines(log).Last()); // строка после Stop не потеряна
        Directory.Delete(dir, recursive: true);
    }
}
