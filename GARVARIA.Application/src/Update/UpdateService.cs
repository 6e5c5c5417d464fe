/*
 * Checks a remote JSON manifest for a newer build, downloads the installer for the running
 * platform into a cache directory, checks its SHA-256 and starts the OS installer. One shared
 * instance holds the result of the last check in LatestUpdate and the verified installer path in a
 * private field. Calls must go in order: CheckForUpdateAsync fills LatestUpdate,
 * DownloadUpdateAsync reads it and records the path, and ApplyUpdate needs both. Events report
 * progress, state, status text and errors instead of exceptions; a missing feed URL is the only
 * case that throws to the caller.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

using System.Threading;
using System.Threading.Tasks;
using GARVARIA.Domain.Branding;

namespace GARVARIA.Application.Update;

/// <summary>
/// Checks for application updates by fetching a remote manifest URL.
/// Downloads and validates the platform-specific installer, then hands off
/// to the OS installer for in-place upgrade.
/// </summary>
public class UpdateService
{
    /// <summary>
    /// Lazily built single instance; the constructor is private, so every caller shares one
    /// HttpClient, one download gate and one recorded installer path.
    /// </summary>
    private static readonly Lazy<UpdateService> _instance = new(() => new UpdateService());
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Lets only one download run at a time; it is taken before the try block and released in its
    /// finally block, on success, early return or failure alike.
    /// </summary>
    private readonly SemaphoreSlim _downloadGate = new(1, 1);
    /// <summary>
    /// Set only after a download succeeds or a cached installer passes the hash check; ApplyUpdate
    /// launches this file and Cleanup deletes it.
    /// </summary>
    private string? _downloadedInstallerPath;

    private UpdateService()
    {
        // This ten-minute limit covers every request on this client, including the installer
        // download; the manifest fetch adds its own shorter token on top.
        _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromMinutes(10)
        };

        // Falls back to 1.0.0 when there is no entry assembly or it has no version, so the
        // newer-version comparison always has a value to compare against.
        var assemblyVersion = Assembly.GetEntryAssembly()?.GetName().Version;
        CurrentVersion = assemblyVersion ?? new System.Version(1, 0, 0);
    }

    private static string UpdateManifestUrl => Brand.UpdateFeedUrl;

    public static UpdateService Instance => _instance.Value;

    public System.Version CurrentVersion { get; }

    public UpdateInfo? LatestUpdate { get; private set; }

    /// <summary>
    /// True only when all three hold, for example a manifest version of 2.0.0 against a current
    /// 1.5.0 with an entry for this platform; it stays false before any successful check.
    /// </summary>
    public bool IsUpdateAvailable =>
        LatestUpdate?.ParsedVersion is not null &&
        LatestUpdate.ParsedVersion > CurrentVersion &&
        LatestUpdate.IsAvailableForCurrentPlatform;

    /// <summary>
    /// Reads false when no manifest has been loaded yet.
    /// </summary>
    public bool IsMandatory => LatestUpdate?.Mandatory ?? false;

    public event Action<int>? DownloadProgressChanged;
    public event Action<string>? StatusChanged;
    public event Action<UpdateState>? StateChanged;
    public event Action<bool, UpdateInfo?>? UpdateCheckCompleted;
    public event Action<string>? ErrorOccurred;

    /// <summary>
    /// Checks for updates by fetching the remote manifest JSON.
    /// Throws only when no update feed URL is configured; fetch and parse errors
    /// are routed to UpdateCheckCompleted(false, null).
    /// </summary>
    public async Task<bool> CheckForUpdateAsync()
    {
        // This check comes before the try block, so its exception reaches the caller instead of
        // being turned into UpdateCheckCompleted(false, null).
        var manifestUrl = UpdateManifestUrl;
        if (string.IsNullOrWhiteSpace(manifestUrl))
        {
            throw new InvalidOperationException("Update feed URL is not configured for the current brand.");
        }

        try
        {
            StatusChanged?.Invoke("Checking for updates...");
            StateChanged?.Invoke(UpdateState.Checking);

            // Use CancellationTokenSource with Timeout so HTTP failures are caught inside
            // and never propagated as an unhandled exception to the fire-and-forget caller.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            // When the three seconds run out, the request ends with TaskCanceledException, which
            // the catch blocks below turn into a negative result.
            var json = await _httpClient.GetStringAsync(manifestUrl, cts.Token);

            // A body of literal JSON null gives null here; malformed JSON throws and ends up in
            // the general catch.
            var info = JsonSerializer.Deserialize<UpdateInfo>(json);
            if (info is null)
            {
                UpdateCheckCompleted?.Invoke(false, null);
                return false;
            }

            // Stored before the platform check, so a manifest with no entry for this platform
            // still replaces the earlier result and makes IsUpdateAvailable read false. A failed
            // fetch or parse leaves the earlier value in place.
            LatestUpdate = info;

            if (!info.IsAvailableForCurrentPlatform)
            {
                UpdateCheckCompleted?.Invoke(false, null);
                return false;
            }

            // Reaching this point means the platform is covered, so the result depends only on
            // whether the manifest version is newer.
            var updateAvailable = IsUpdateAvailable;
            UpdateCheckCompleted?.Invoke(updateAvailable, info);
            return updateAvailable;
        }
        catch (HttpRequestException)
        {
            UpdateCheckCompleted?.Invoke(false, null);
            return false;
        }
        catch (TaskCanceledException)
        {
            UpdateCheckCompleted?.Invoke(false, null);
            return false;
        }
        catch (Exception)
        {
            UpdateCheckCompleted?.Invoke(false, null);
            return false;
        }
    }

    /// <summary>
    /// Downloads the platform-specific installer from the manifest URL.
    /// Returns the local file path on success, or null on failure.
    /// </summary>
    public async Task<string?> DownloadUpdateAsync(CancellationToken cancellationToken = default)
    {
        // Needs a successful CheckForUpdateAsync first; without a platform entry nothing is
        // downloaded and no state event is raised.
        if (LatestUpdate?.CurrentPlatformInfo is null)
        {
            ErrorOccurred?.Invoke("No update info available. Please check for updates first.");
            return null;
        }

        var platformInfo = LatestUpdate.CurrentPlatformInfo;
        if (string.IsNullOrWhiteSpace(platformInfo.DownloadUrl))
        {
            ErrorOccurred?.Invoke("No download URL available for your platform.");
            return null;
        }

        string? tempDownloadPath = null;
        // Awaited outside the try block: cancellation while waiting throws to the caller rather
        // than returning null, and the finally block cannot release a slot that was never taken.
        await _downloadGate.WaitAsync(cancellationToken);

        try
        {
            StateChanged?.Invoke(UpdateState.Downloading);
            StatusChanged?.Invoke("Downloading installer...");

            var cacheDir = PlatformDetector.GetUpdateCacheDirectory();
            var fileName = BuildInstallerFileName(LatestUpdate.Version, platformInfo);
            var finalFilePath = Path.Combine(cacheDir, fileName);

            // Keep a verified installer for a retry/restart cycle instead of deleting it up front.
            if (File.Exists(finalFilePath) && await VerifyFileHashAsync(finalFilePath, platformInfo.Sha256))
            {
                _downloadedInstallerPath = finalFilePath;
                DownloadProgressChanged?.Invoke(100);
                return finalFilePath;
            }

            // Check available disk space before downloading
            var spaceNeeded = platformInfo.FileSize > 0 ? platformInfo.FileSize * 2 : 0;
            var availableSpace = PlatformDetector.GetAvailableDiskSpace();
            if (spaceNeeded > 0 && availableSpace > 0 && availableSpace < spaceNeeded)
            {
                var sizeStr = FormatSize(spaceNeeded);
                var availStr = FormatSize(availableSpace);
                var errMsg = $"Not enough disk space. Required: {sizeStr}, Available: {availStr}";
                ErrorOccurred?.Invoke(errMsg);
                return null;
            }

            // ResponseHeadersRead returns once the headers arrive, so the body is streamed to disk
            // in chunks instead of being held in memory.
            using var response = await _httpClient.GetAsync(
                platformInfo.DownloadUrl,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);

            response.EnsureSuccessStatusCode();

            // Prefers the server's Content-Length and falls back to the manifest size; when both
            // are zero no progress is raised during the loop, only the final 100.
            var totalBytes = response.Content.Headers.ContentLength ?? platformInfo.FileSize;
            // Each attempt writes to its own new file name, and CreateNew below fails rather than
            // overwrite an existing file.
            tempDownloadPath = BuildUniqueInstallerPath(cacheDir, fileName);

            const int bufferSize = 81920;
            var buffer = new byte[bufferSize];
            var totalRead = 0L;
            var lastProgress = -1;

            await using (var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var fileStream = new FileStream(
                tempDownloadPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.Read,
                bufferSize,
                true))
            {
                int bytesRead;
                while ((bytesRead = await contentStream.ReadAsync(buffer.AsMemory(0, bufferSize), cancellationToken)) > 0)
                {
                    await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
                    totalRead += bytesRead;

                    if (totalBytes > 0)
                    {
                        // Integer percentage, for example 30 MB read of 120 MB gives 25; an event
                        // is raised only when the value changes, not on every 80 KB chunk.
                        var progress = (int)((totalRead * 100) / totalBytes);
                        if (progress != lastProgress)
                        {
                            lastProgress = progress;
                            DownloadProgressChanged?.Invoke(progress);
                        }
                    }
                }

                await fileStream.FlushAsync(cancellationToken);
            }

            StateChanged?.Invoke(UpdateState.Verifying);
            StatusChanged?.Invoke("Verifying file integrity...");

            // Verify hash integrity only.
            // The local OS installer is the platform's trust boundary (MSI signature /
            // macOS Gatekeeper / Linux chmod). Publisher identity verification requires
            // a code-signing certificate and is out of scope for this architecture.
            if (!string.IsNullOrWhiteSpace(platformInfo.Sha256) &&
                !await VerifyFileHashAsync(tempDownloadPath, platformInfo.Sha256))
            {
                const string errorMessage = "File integrity check failed. The downloaded installer is corrupted.";
                ErrorOccurred?.Invoke(errorMessage);
                DeleteFileIfExists(tempDownloadPath);
                return null;
            }

            // Clearing the temp path after promotion stops the catch blocks below from deleting
            // the installer that is now kept.
            var downloadedPath = PromoteDownloadedInstaller(tempDownloadPath, finalFilePath);
            tempDownloadPath = null;

            // MakeExecutableIfNeeded runs chmod only on Linux for the run installer type; on macOS
            // it returns without doing anything.
            if (PlatformDetector.CurrentPlatform is PlatformType.Linux or PlatformType.MacOS)
            {
                MakeExecutableIfNeeded(downloadedPath, platformInfo);
            }

            _downloadedInstallerPath = downloadedPath;
            DownloadProgressChanged?.Invoke(100);

            return downloadedPath;
        }
        catch (OperationCanceledException)
        {
            // HttpClient's own ten-minute timeout also surfaces as a cancellation here, so it is
            // reported as "Download cancelled" rather than through ErrorOccurred.
            DeleteFileIfExists(tempDownloadPath);
            StatusChanged?.Invoke("Download cancelled");
            return null;
        }
        catch (HttpRequestException httpEx)
        {
            DeleteFileIfExists(tempDownloadPath);
            var errorMessage = $"Download failed: {httpEx.Message}";
            ErrorOccurred?.Invoke(errorMessage);
            return null;
        }
        catch (Exception ex)
        {
            DeleteFileIfExists(tempDownloadPath);
            var errorMessage = $"Download error: {ex.Message}";
            ErrorOccurred?.Invoke(errorMessage);
            return null;
        }
        finally
        {
            _downloadGate.Release();
        }
    }

    /// <summary>
    /// Launches the downloaded platform-native installer:
    ///   Windows → MSI (shell execute); the app must close so the installer can replace files
    ///   macOS   → PKG/DMG (open command)
    ///   Linux   → .run file (launched directly)
    /// <paramref name="shutdownAction"/> is called after the installer process has been started,
    /// allowing the caller to route through the standard shutdown path.
    /// </summary>
    public bool ApplyUpdate(Action shutdownAction)
    {
        // The path exists only in memory, so this succeeds only after a download or a cache hit
        // earlier in the same process.
        if (string.IsNullOrWhiteSpace(_downloadedInstallerPath) || !File.Exists(_downloadedInstallerPath))
        {
            ErrorOccurred?.Invoke("No downloaded installer found.");
            return false;
        }

        if (LatestUpdate?.CurrentPlatformInfo is null)
        {
            ErrorOccurred?.Invoke("No update info available. Please check for updates first.");
            return false;
        }

        try
        {
            StateChanged?.Invoke(UpdateState.Installing);
            StatusChanged?.Invoke("Launching installer...");

            var startInfo = BuildInstallerStartInfo(_downloadedInstallerPath, LatestUpdate.CurrentPlatformInfo);

            // A null result means no process object was returned, which is reported as a failure
            // and leaves the application running.
            var started = Process.Start(startInfo);
            if (started is null)
            {
                ErrorOccurred?.Invoke("Could not start the installer.");
                return false;
            }

            StateChanged?.Invoke(UpdateState.Completed);
            StatusChanged?.Invoke("Installer launched. Closing application...");

            // Called only once the installer has started; an exception thrown by shutdownAction is
            // caught below and reported as a launch failure with state Failed.
            shutdownAction();
            return true;
        }
        catch (Exception ex)
        {
            var errorMessage = $"Failed to launch installer: {ex.Message}";
            ErrorOccurred?.Invoke(errorMessage);
            StateChanged?.Invoke(UpdateState.Failed);
            return false;
        }
    }

    /// <summary>
    /// Convenience method that downloads then applies the update.
    /// <paramref name="shutdownAction"/> is forwarded to <see cref="ApplyUpdate"/>.
    /// </summary>
    public async Task<bool> PerformFullUpdateAsync(Action shutdownAction, CancellationToken cancellationToken = default)
    {
        // A failed download has already raised its own event, so this only stops before the
        // installer is launched.
        var downloadedPath = await DownloadUpdateAsync(cancellationToken);
        if (downloadedPath is null)
        {
            return false;
        }

        return ApplyUpdate(shutdownAction);
    }

    private static ProcessStartInfo BuildInstallerStartInfo(string installerPath, PlatformUpdateInfo platformInfo)
    {
        var normalizedInstallerType = platformInfo.InstallerTypeNormalized;
        var installerDirectory = Path.GetDirectoryName(installerPath) ?? string.Empty;

        // The open command is used on macOS, and on any platform when the installer type is pkg or
        // dmg; the path is quoted because it goes into a single argument string.
        if (PlatformDetector.CurrentPlatform == PlatformType.MacOS || normalizedInstallerType is "pkg" or "dmg")
        {
            return new ProcessStartInfo
            {
                FileName = "open",
                Arguments = QuoteArg(installerPath),
                UseShellExecute = false,
                WorkingDirectory = installerDirectory
            };
        }

        // On Windows, shell execute lets the system open the MSI through its file association;
        // elsewhere the file is run directly as a program.
        return new ProcessStartInfo
        {
            FileName        = installerPath,   // MSI on Windows; .run/.bin on Linux
            UseShellExecute = PlatformDetector.CurrentPlatform == PlatformType.Windows,
            WorkingDirectory = installerDirectory
        };
    }

    private static string BuildInstallerFileName(string version, PlatformUpdateInfo platformInfo)
    {
        var productName = SanitizeFileName(Brand.Product);
        var installerExtension = platformInfo.InstallerExtension;
        // Combines the sanitized product name, manifest version, platform string and installer
        // extension, so each version and platform has its own cache slot for the reuse check in
        // DownloadUpdateAsync.
        return $"{productName}-{version}-{PlatformDetector.PlatformString}{installerExtension}";
    }

    private static string BuildUniqueInstallerPath(string cacheDir, string fileName)
    {
        var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(fileName);
        var extension = Path.GetExtension(fileName);
        // A UTC timestamp down to milliseconds plus a GUID makes clashes between parallel or
        // repeated attempts practically impossible.
        var uniqueFileName = $"{fileNameWithoutExtension}.{DateTime.UtcNow:yyyyMMddHHmmssfff}.{Guid.NewGuid():N}{extension}";
        return Path.Combine(cacheDir, uniqueFileName);
    }

    /// <summary>
    /// Replaces any older file at the final path. If the delete or move fails, the uniquely named
    /// download is returned and used in its place, so a locked cache file does not stop the update.
    /// </summary>
    private static string PromoteDownloadedInstaller(string downloadedPath, string finalPath)
    {
        try
        {
            DeleteFileIfExists(finalPath);
            File.Move(downloadedPath, finalPath);
            return finalPath;
        }
        catch (IOException)
        {
            return downloadedPath;
        }
        catch (UnauthorizedAccessException)
        {
            return downloadedPath;
        }
    }

    private static void DeleteFileIfExists(string? filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return;
        }

        try
        {
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
        }
        catch (IOException)
        {
            // Best-effort cleanup for stale update downloads.
        }
        catch (UnauthorizedAccessException)
        {
            // Best-effort cleanup for stale update downloads.
        }
    }

    /// <summary>
    /// Replaces each character the OS rejects in file names with an underscore, for example "A/B"
    /// becomes "A_B"; a blank name becomes "Update".
    /// </summary>
    private static string SanitizeFileName(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "Update";
        }

        var invalidFileNameChars = Path.GetInvalidFileNameChars();
        var sanitized = value.ToCharArray();

        for (var i = 0; i < sanitized.Length; i++)
        {
            if (Array.Exists(invalidFileNameChars, invalidChar => invalidChar == sanitized[i]))
            {
                sanitized[i] = '_';
            }
        }

        return new string(sanitized).Trim();
    }

    /// <summary>
    /// Wraps the value in double quotes and escapes any inner double quote with a backslash, for
    /// example a"b becomes "a\"b".
    /// </summary>
    private static string QuoteArg(string value)
    {
        return "\"" + value.Replace("\"", "\\\"") + "\"";
    }

    private static void MakeExecutableIfNeeded(string filePath, PlatformUpdateInfo platformInfo)
    {
        if (PlatformDetector.CurrentPlatform != PlatformType.Linux
            || platformInfo.InstallerTypeNormalized != "run")
        {
            return;
        }

        try
        {
            var chmodStart = new ProcessStartInfo
            {
                FileName = "chmod",
                Arguments = "+x " + QuoteArg(filePath),
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var chmodProcess = Process.Start(chmodStart);
            // Waits at most five seconds and does not check chmod's exit code; a failure only
            // shows up later, when the installer is launched.
            chmodProcess?.WaitForExit(5000);
        }
        catch (Exception)
        {
            // Ignore errors - installer may not need execution permissions
        }
    }

    private async Task<bool> VerifyFileHashAsync(string filePath, string expectedHash)
    {
        // Skip verification if no hash provided or hash is a placeholder
        if (string.IsNullOrWhiteSpace(expectedHash) ||
            expectedHash.StartsWith("PUT_", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        try
        {
            await using var stream = File.OpenRead(filePath);
            using var sha256 = SHA256.Create();
            var hashBytes = await sha256.ComputeHashAsync(stream);
            // Formats the 32 hash bytes as 64 lowercase hex characters with no separators.
            var actualHash = BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();

            // Trimming and dropping dashes lets a manifest hash written as dash-separated byte
            // pairs match the same value written without them.
            var normalizedExpected = expectedHash.Trim().Replace("-", "").ToLowerInvariant();
            
            return actualHash.Equals(normalizedExpected, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            // An unreadable or missing file counts as a mismatch rather than an error.
            return false;
        }
    }

    /// <summary>
    /// Deletes only the installer recorded by the last download and leaves the recorded path as it
    /// is; any failure is ignored.
    /// </summary>
    public void Cleanup()
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(_downloadedInstallerPath) && File.Exists(_downloadedInstallerPath))
            {
                File.Delete(_downloadedInstallerPath);
            }
        }
        catch (Exception)
        {
            // Ignore cleanup errors
        }
    }

    /// <summary>
    /// Uses binary units, for example 1536 gives "1.5 KB" and 3221225472 gives "3.00 GB"; gigabytes
    /// get two decimals.
    /// </summary>
    private static string FormatSize(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
        if (bytes < 1024 * 1024 * 1024) return $"{bytes / (1024.0 * 1024):F1} MB";
        return $"{bytes / (1024.0 * 1024 * 1024):F2} GB";
    }
}
