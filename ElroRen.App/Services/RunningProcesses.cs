using System.Diagnostics;

namespace ElroRen.App.Services;

/// <summary>Запущенная программа с окном: путь к exe и заголовок окна.</summary>
public sealed record RunningProcess(string Path, string WindowTitle);

/// <summary>Программы, у которых сейчас открыто окно, — для выбора исключений.</summary>
public static class RunningProcesses
{
    public static IEnumerable<RunningProcess> List()
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<RunningProcess>();
        foreach (var process in Process.GetProcesses())
        {
            // Every Process is disposed, including the skipped ones.
            using (process)
            {
                try
                {
                    // Skips this app and processes with no main window or an empty title.
                    if (process.Id == Environment.ProcessId || process.MainWindowHandle == IntPtr.Zero ||
                        string.IsNullOrWhiteSpace(process.MainWindowTitle)) continue;
                    // MainModule can throw for processes we may not inspect, which the catch
                    // handles. Paths are deduplicated case-insensitively, and the first window
                    // title wins.
                    if (process.MainModule?.FileName is { } path && seen.Add(path))
                        result.Add(new RunningProcess(path, process.MainWindowTitle));
                }
                catch
                {
                    // процесс завершился или закрыт для нас (служебный, чужой учётки) — пропускаем
                }
            }
        }
        // Sorted by file name, not by full path.
        return result.OrderBy(p => System.IO.Path.GetFileName(p.Path), StringComparer.OrdinalIgnoreCase);
    }
}
