using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using GeekMovies.Models;

namespace GeekMovies.Services;

public class UpdateInfo
{
    public string CurrentVersion { get; set; } = "";
    public string LatestVersion { get; set; } = "";
    public bool IsUpdateAvailable { get; set; }
    public bool IsUpdateRequired { get; set; }
}

/// <summary>
/// Compares the server's latest version with VersionInfo.CurrentVersion, and downloads and starts
/// the latest version's installer. The events are raised on the thread that runs the download.
/// </summary>
public class UpdateService
{
    private readonly UserSessionManager _sessionManager;
    private readonly HttpClient _httpClient = new() { BaseAddress = new Uri(ApiService.BaseUrl) };
    private string? _latestVersion;

    public event EventHandler<DownloadProgress>? ProgressChanged;
    public event EventHandler<string>? ErrorOccurred;
    public event EventHandler<bool>? DownloadCompleted;

    public UpdateService(UserSessionManager sessionManager)
    {
        _sessionManager = sessionManager;
    }

    public async Task<UpdateInfo> CheckForUpdatesAsync()
    {
        var result = await _sessionManager.EnsureRegisteredAndCheckUpdateAsync();
        _latestVersion = result.LatestVersion;

        return new UpdateInfo
        {
            CurrentVersion = VersionInfo.CurrentVersion,
            LatestVersion = result.LatestVersion ?? "",
            IsUpdateAvailable = result.LatestVersion != null && IsNewerVersion(result.LatestVersion, VersionInfo.CurrentVersion),
            IsUpdateRequired = result.IsUpdateRequired
        };
    }

    /// <summary>
    /// Saves the installer to the temp folder and starts it; the installer replaces and restarts
    /// the app. A failure raises ErrorOccurred and returns false.
    /// </summary>
    public async Task<bool> DownloadAndInstallUpdateAsync()
    {
        try
        {
            // The dialog that starts the download was opened from a check, which set the version.
            var version = _latestVersion ?? "";
            var installerPath = Path.Combine(Path.GetTempPath(), $"GeekMovies-Setup-{version}.exe");

            using (var response = await _httpClient.GetAsync(
                $"pc/download_update.php?version={Uri.EscapeDataString(version)}", HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                var total = response.Content.Headers.ContentLength ?? 0;
                await using var source = await response.Content.ReadAsStreamAsync();
                await using var target = File.Create(installerPath);
                var buffer = new byte[81920];
                var stopwatch = Stopwatch.StartNew();
                long received = 0;
                int read;
                while ((read = await source.ReadAsync(buffer)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read));
                    received += read;
                    ProgressChanged?.Invoke(this, new DownloadProgress
                    {
                        ProgressPercentage = total > 0 ? (int)(received * 100 / total) : 0,
                        BytesReceived = received,
                        TotalBytesToReceive = total,
                        SpeedMbps = received * 8 / 1_000_000.0 / Math.Max(stopwatch.Elapsed.TotalSeconds, 0.001)
                    });
                }
            }

            Process.Start(new ProcessStartInfo(installerPath) { UseShellExecute = true });
            DownloadCompleted?.Invoke(this, true);
            return true;
        }
        catch (Exception ex)
        {
            ErrorOccurred?.Invoke(this, $"Не удалось установить обновление: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Compares part by part as numbers, so "1.0.10" is newer than "1.0.9"; a missing or
    /// non-numeric part counts as 0.
    /// </summary>
    internal static bool IsNewerVersion(string latest, string current)
    {
        var latestParts = latest.Split('.');
        var currentParts = current.Split('.');
        for (int i = 0; i < Math.Max(latestParts.Length, currentParts.Length); i++)
        {
            int.TryParse(i < latestParts.Length ? latestParts[i] : "0", out int latestPart);
            int.TryParse(i < currentParts.Length ? currentParts[i] : "0", out int currentPart);
            if (latestPart != currentPart)
                return latestPart > currentPart;
        }
        return false;
    }
}
