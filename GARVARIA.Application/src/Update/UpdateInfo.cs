/*
 * Models the update manifest read with System.Text.Json: a version, release details and a map of
 * per-platform download entries. CurrentPlatformInfo picks the entry for the running machine using
 * PlatformDetector, and the size formatting and availability check build on that choice.
 * PlatformUpdateInfo works out which extension to save the installer under, from the declared
 * installer type, the download URL or the OS.
 */
using System.Text.Json.Serialization;

namespace GARVARIA.Application.Update;

public class UpdateInfo
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    [JsonPropertyName("releaseDate")]
    public string ReleaseDate { get; set; } = string.Empty;

    /// <summary>
    /// Platform-specific update information.
    /// Key: "windows-x64", "linux-x64", "macos-arm64", etc.
    /// </summary>
    [JsonPropertyName("platforms")]
    public Dictionary<string, PlatformUpdateInfo> Platforms { get; set; } = new();

    [JsonPropertyName("releaseNotes")]
    public List<string> ReleaseNotes { get; set; } = new();

    [JsonPropertyName("mandatory")]
    public bool Mandatory { get; set; }

    [JsonPropertyName("minVersion")]
    public string MinVersion { get; set; } = string.Empty;

    /// <summary>
    /// Null when Version is empty or not a plain dotted number; for example, a leading letter makes
    /// TryParse fail.
    /// </summary>
    [JsonIgnore]
    public System.Version? ParsedVersion => System.Version.TryParse(Version, out var v) ? v : null;

    [JsonIgnore]
    public System.Version? ParsedMinVersion => System.Version.TryParse(MinVersion, out var v) ? v : null;

    /// <summary>
    /// Gets the platform-specific update info for the current platform.
    /// </summary>
    [JsonIgnore]
    public PlatformUpdateInfo? CurrentPlatformInfo
    {
        // Lookup falls back in three steps. Example on Linux x64: first linux-x64, then linux,
        // then the first key beginning with linux in any case, which could be linux-arm64 when no
        // x64 entry exists.
        get
        {
            var platformKey = PlatformDetector.PlatformString;
            if (Platforms.TryGetValue(platformKey, out var info))
                return info;

            // Fallback: try without architecture suffix
            var platformType = PlatformDetector.GetPlatformName().ToLower();
            if (Platforms.TryGetValue(platformType, out info))
                return info;

            // Last resort: find any platform starting with the OS type
            var match = Platforms.Keys.FirstOrDefault(k =>
                k.StartsWith(platformType, StringComparison.OrdinalIgnoreCase));
            if (match != null && Platforms.TryGetValue(match, out info))
                return info;

            return null;
        }
    }

    [JsonIgnore]
    public string FileSizeFormatted
    {
        get
        {
            // Shows 0 B when no entry matches the current platform. Example: 1536 bytes gives 1.5
            // KB and 5242880 gives 5.0 MB; the decimal separator follows the current culture.
            var size = CurrentPlatformInfo?.FileSize ?? 0;
            if (size < 1024) return $"{size} B";
            if (size < 1024 * 1024) return $"{size / 1024.0:F1} KB";
            if (size < 1024 * 1024 * 1024) return $"{size / (1024.0 * 1024):F1} MB";
            return $"{size / (1024.0 * 1024 * 1024):F2} GB";
        }
    }

    [JsonIgnore]
    public bool IsAvailableForCurrentPlatform => CurrentPlatformInfo != null;
}

public class PlatformUpdateInfo
{
    [JsonPropertyName("downloadUrl")]
    public string DownloadUrl { get; set; } = string.Empty;

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = string.Empty;

    [JsonPropertyName("fileSize")]
    public long FileSize { get; set; }

    [JsonPropertyName("installerType")]
    public string InstallerType { get; set; } = string.Empty;

    [JsonPropertyName("notes")]
    public string? Notes { get; set; }

    /// <summary>
    /// Example: " .EXE " becomes exe.
    /// </summary>
    [JsonIgnore]
    public string InstallerTypeNormalized => (InstallerType ?? string.Empty)
        .Trim()
        .TrimStart('.')
        .ToLowerInvariant();

    [JsonIgnore]
    public string InstallerExtension
    {
        get
        {
            // Priority is the declared installer type, then a recognised extension in the download
            // URL's path, then the OS default.
            var normalized = InstallerTypeNormalized;
            var installerExtension = normalized switch
            {
                "exe" => ".exe",
                "pkg" => ".pkg",
                "run" => ".run",
                "dmg" => ".dmg",
                _ => string.Empty
            };

            if (!string.IsNullOrWhiteSpace(installerExtension))
                return installerExtension;

            var urlExtension = TryGetExtensionFromUrl(DownloadUrl ?? string.Empty);
            if (!string.IsNullOrWhiteSpace(urlExtension))
                return urlExtension;

            return PlatformDetector.CurrentPlatform switch
            {
                PlatformType.Windows => ".exe",
                PlatformType.MacOS => ".pkg",
                PlatformType.Linux => ".run",
                _ => ".bin"
            };
        }
    }

    [JsonIgnore]
    public string FileSizeFormatted
    {
        get
        {
            if (FileSize < 1024) return $"{FileSize} B";
            if (FileSize < 1024 * 1024) return $"{FileSize / 1024.0:F1} KB";
            if (FileSize < 1024 * 1024 * 1024) return $"{FileSize / (1024.0 * 1024):F1} MB";
            return $"{FileSize / (1024.0 * 1024 * 1024):F2} GB";
        }
    }

    private static string TryGetExtensionFromUrl(string url)
    {
        try
        {
            // AbsolutePath drops the query and fragment, so a URL whose path ends in setup.dmg
            // followed by a query still yields .dmg. A string that is not an absolute URI is used
            // as-is.
            var parsed = Uri.TryCreate(url, UriKind.Absolute, out var uri)
                ? uri.AbsolutePath
                : url;

            var extension = Path.GetExtension(parsed);
            // The comparison is case-sensitive, so an uppercase extension such as .EXE is not
            // recognised and yields an empty string.
            return extension is ".exe" or ".pkg" or ".run" or ".dmg"
                ? extension
                : string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }
}
