/*
 * Reads transfer counters and handshake age from a tunnel's named-pipe control interface in one
 * synchronous request. TryGet writes a get request, then parses key=value lines until a blank line
 * or the end of the stream. Any failure along the way, including a connect that takes longer than
 * one second, yields null.
 */
using System.IO.Pipes;
using System.Text;

namespace ElroRen.Service.Cores.Native;

/// <summary>
/// Клиент UAPI-пайпа (<c>\\.\pipe\ProtectedPrefix\Administrators\WireGuard\&lt;Tunnel&gt;</c>).
/// Команда <c>get=1</c> отдаёт счётчики пиров прямо по пайпу.
/// </summary>
internal static class UapiClient
{
    public sealed record Stats(long RxBytes, long TxBytes, long? HandshakeAgeSec);

    /// <summary>Снимает счётчики пиров; <c>null</c>, если пайп недоступен.</summary>
    public static Stats? TryGet(string tunnelName)
    {
        var pipeName = "ProtectedPrefix\\Administrators\\WireGuard\\" + tunnelName;
        try
        {
            using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
            pipe.Connect(timeout: 1000);

            var req = Encoding.ASCII.GetBytes("get=1\n\n");
            pipe.Write(req, 0, req.Length);
            pipe.Flush();

            // Ответ: строки key=value, завершённые пустой строкой.
            using var reader = new StreamReader(pipe, Encoding.ASCII);
            long rx = 0, tx = 0;
            long? handshakeAge = null;
            string? line;
            while ((line = reader.ReadLine()) != null && line.Length > 0)
            {
                int eq = line.IndexOf('=');
                // Lines without '=' or starting with it are skipped, and keys not listed below are
                // ignored.
                if (eq <= 0) continue;
                var key = line[..eq];
                var val = line[(eq + 1)..];
                switch (key)
                {
                    case "rx_bytes":
                        // Values that do not parse as long are skipped rather than failing the
                        // whole read.
                        if (long.TryParse(val, out var rxVal)) rx += rxVal; // сумма по всем пирам
                        break;
                    case "tx_bytes":
                        if (long.TryParse(val, out var txVal)) tx += txVal;
                        break;
                    case "last_handshake_time_sec":
                        // 0 = рукопожатия не было, не считаем его «свежим 0с».
                        if (long.TryParse(val, out var hs) && hs > 0)
                        {
                            // Example: a handshake 30 seconds ago gives an age of 30, and a
                            // timestamp ahead of the local clock is clamped to 0. With several
                            // peers, each nonzero value overwrites the previous one, so the last
                            // such peer listed wins.
                            var age = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - hs;
                            handshakeAge = age < 0 ? 0 : age;
                        }
                        break;
                }
            }
            // Counters stay 0 and the handshake age stays null when the reply had no matching
            // lines.
            return new Stats(rx, tx, handshakeAge);
        }
        catch
        {
            return null;
        }
    }
}
