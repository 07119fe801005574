/*
 * Compares the backend's app version with AppInfo.VersionCode and installs newer builds.
 * DownloadAndInstallAsync streams the installer into a product folder under the temp directory and
 * reports progress. Verify then checks the size and the SHA-256; on a mismatch the file is deleted
 * and the error rethrown, otherwise the installer is launched through the shell. One shared
 * HttpClient with a ten-minute timeout serves every download.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using ElroRen.Core;
using ElroRen.Core.Api;
using ElroRen.Core.Models;

namespace ElroRen.App.Services;

/// <param name="Available">На сервере версия новее нашей.</param>
/// <param name="Info">Ответ сервера; null — узнать не удалось.</param>
/// <param name="Mandatory">Сервер требует обновиться: так помечено или наша версия ниже минимальной.</param>
public sealed record UpdateStatus(bool Available, AppVersionInfo? Info, bool Mandatory);

/// <summary>Проверка обновления и установка: скачать установщик, сверить размер и SHA-256, запустить.</summary>
public sealed class UpdateService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    private readonly ElroRenApiClient _api;

    public UpdateService(ElroRenApiClient api) => _api = api;

    public async Task<UpdateStatus> CheckAsync()
    {
        var info = await _api.AppVersionAsync();
        // No answer means not available, with Info null.
        if (info is null) return new UpdateStatus(false, null, false);
        var available = info.VersionCode > AppInfo.VersionCode;
        // Mandatory only when newer: with ours at 10, server at 12 and minimum 11, both are true;
        // with the server at 10 and minimum 11, nothing is available, so nothing is mandatory.
        var mandatory = available && (info.Mandatory || info.MinVersionCode > AppInfo.VersionCode);
        return new UpdateStatus(available, info, mandatory);
    }

    /// <param name="progress">Доля скачанного, 0..1.</param>
    public async Task DownloadAndInstallAsync(AppVersionInfo info, IProgress<double> progress)
    {
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), AppPaths.ProductName)).FullName;
        var name = Path.GetFileName(new Uri(info.DownloadUrl).AbsolutePath);
        // The file name comes from the URL path, such as "…/files/setup.exe" giving "setup.exe";
        // an empty last segment falls back to a versioned name.
        var path = Path.Combine(dir, string.IsNullOrWhiteSpace(name) ? $"ElroRen-{info.VersionName}.exe" : name);

        // ResponseHeadersRead lets the body be streamed to disk rather than buffered in memory.
        using (var response = await Http.GetAsync(info.DownloadUrl, HttpCompletionOption.ResponseHeadersRead))
        {
            response.EnsureSuccessStatusCode();
            // The declared SizeBytes takes priority over Content-Length; with neither, total is 0
            // and no progress is reported.
            var total = info.SizeBytes > 0 ? info.SizeBytes : response.Content.Headers.ContentLength ?? 0;
            await using var input = await response.Content.ReadAsStreamAsync();
            await using var output = File.Create(path);
            var buffer = new byte[81920];
            long done = 0;
            int read;
            while ((read = await input.ReadAsync(buffer)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read));
                done += read;
                // Math.Min keeps the fraction at 1 if more bytes arrive than expected.
                if (total > 0) progress.Report(Math.Min(1.0, (double)done / total));
            }
        }

        // Verification runs after the using block has closed the output file, so it reads the
        // fully written installer and the delete can succeed.
        try
        {
            Verify(path, info);
        }
        catch
        {
            File.Delete(path);
            throw;
        }

        // The installer starts only after both checks pass.
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
    }

    private static void Verify(string path, AppVersionInfo info)
    {
        var size = new FileInfo(path).Length;
        // The size is checked only when the server gave a positive SizeBytes.
        if (info.SizeBytes > 0 && size != info.SizeBytes)
            throw new InvalidDataException($"Размер установщика {size} Б, ожидалось {info.SizeBytes} Б");

        using var stream = File.OpenRead(path);
        var hash = Convert.ToHexString(SHA256.HashData(stream));
        // ToHexString produces uppercase hex, so the comparison ignores case and trims the
        // expected value.
        if (!hash.Equals(info.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"SHA-256 установщика {hash} не совпадает с {info.Sha256}");
    }
}
