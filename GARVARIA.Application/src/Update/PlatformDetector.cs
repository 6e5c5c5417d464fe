/*
 * Detects the running OS and process architecture once, in the static constructor, and exposes
 * them as a platform key such as windows-x64. UpdateInfo uses that key to look up manifest
 * entries. The other helpers derive paths and checks for installing updates: the install directory
 * and executable from the main module, per-OS cache and backup folders, elevation, install-folder
 * writability, free disk space and the updater file name. Several of them catch every exception
 * and return false or -1 instead of throwing.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace GARVARIA.Application.Update;

public static class PlatformDetector
{
    /// <summary>
    /// Runs once per process, so the three properties are fixed for the app's lifetime. An
    /// unrecognised OS yields PlatformString unknown whatever the architecture; an arm64 Mac yields
    /// macos-arm64.
    /// </summary>
    static PlatformDetector()
    {
        // Determine OS
        if (OperatingSystem.IsWindows())
            CurrentPlatform = PlatformType.Windows;
        else if (OperatingSystem.IsMacOS())
            CurrentPlatform = PlatformType.MacOS;
        else if (OperatingSystem.IsLinux())
            CurrentPlatform = PlatformType.Linux;
        else
            CurrentPlatform = PlatformType.Unknown;

        // Determine architecture
        Architecture = RuntimeInformation.ProcessArchitecture switch
        {
            System.Runtime.InteropServices.Architecture.X64 => "x64",
            System.Runtime.InteropServices.Architecture.Arm64 => "arm64",
            System.Runtime.InteropServices.Architecture.X86 => "x86",
            System.Runtime.InteropServices.Architecture.Arm => "arm",
            _ => "unknown"
        };

        // Build platform string
        PlatformString = CurrentPlatform switch
        {
            PlatformType.Windows => $"windows-{Architecture}",
            PlatformType.MacOS => $"macos-{Architecture}",
            PlatformType.Linux => $"linux-{Architecture}",
            _ => "unknown"
        };
    }

    public static PlatformType CurrentPlatform { get; }
    public static string Architecture { get; }
    public static string PlatformString { get; }

    /// <summary>
    /// Display names; UpdateInfo lowercases this result as its fallback manifest key, so macOS
    /// becomes macos.
    /// </summary>
    public static string GetPlatformName() => CurrentPlatform switch
    {
        PlatformType.Windows => "Windows",
        PlatformType.MacOS => "macOS",
        PlatformType.Linux => "Linux",
        _ => "Unknown Platform"
    };

    /// <summary>
    /// True exactly when the OS was recognised as one of the three known platforms.
    /// </summary>
    public static bool SupportsAutoUpdate()
    {
        return CurrentPlatform is PlatformType.Windows or PlatformType.MacOS or PlatformType.Linux;
    }

    /// <summary>
    /// Throws InvalidOperationException when the main module path is unavailable rather than
    /// returning an empty path.
    /// </summary>
    public static string GetInstallDirectory()
    {
        var processPath = Process.GetCurrentProcess().MainModule?.FileName;
        if (string.IsNullOrEmpty(processPath))
            throw new InvalidOperationException("Cannot determine application executable path");

        return Path.GetDirectoryName(processPath)!;
    }

    public static string GetExecutablePath()
    {
        var processPath = Process.GetCurrentProcess().MainModule?.FileName;
        if (string.IsNullOrEmpty(processPath))
            throw new InvalidOperationException("Cannot determine application executable path");

        return processPath;
    }

    /// <summary>
    /// Each call creates the folder if needed, so callers always receive an existing directory.
    /// Linux honours XDG_CACHE_HOME and falls back to .cache in the home folder. Any other OS, or
    /// an empty base, uses the system temp path. The result is the base, then the brand's app-data
    /// folder, then Updates.
    /// </summary>
    public static string GetUpdateCacheDirectory()
    {
        string baseCacheDir;

        if (OperatingSystem.IsWindows())
            baseCacheDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
        else if (OperatingSystem.IsMacOS())
            baseCacheDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Caches");
        else if (OperatingSystem.IsLinux())
        {
            var xdgCache = Environment.GetEnvironmentVariable("XDG_CACHE_HOME");
            baseCacheDir = string.IsNullOrWhiteSpace(xdgCache)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cache")
                : xdgCache;
        }
        else
            baseCacheDir = Path.GetTempPath();

        if (string.IsNullOrWhiteSpace(baseCacheDir))
            baseCacheDir = Path.GetTempPath();

        var cacheRoot = Path.Combine(baseCacheDir, Domain.Branding.Brand.AppDataFolder, "Updates");

        Directory.CreateDirectory(cacheRoot);
        return cacheRoot;
    }

    /// <summary>
    /// Returns the same folder as the cache, so downloads and temporary files share one directory.
    /// </summary>
    public static string GetUpdateTempDirectory()
    {
        return GetUpdateCacheDirectory();
    }

    public static string GetBackupDirectory()
    {
        // Backups go under the system temp path, not the cache folder, and the folder is created
        // on each call.
        var root = Path.Combine(Path.GetTempPath(), Domain.Branding.Brand.AppDataFolder, "Backup");
        Directory.CreateDirectory(root);
        return root;
    }

    public static bool IsElevated()
    {
        // Any missing type or method, or any exception thrown during the reflective calls, yields
        // false, meaning not elevated.
        if (OperatingSystem.IsWindows())
        {
            try
            {
                // Avoid direct WindowsIdentity/WindowsPrincipal references for cross-platform compiler compatibility.
                var windowsIdentityType = Type.GetType("System.Security.Principal.WindowsIdentity, System.Security.Principal.Windows");
                var windowsPrincipalType = Type.GetType("System.Security.Principal.WindowsPrincipal, System.Security.Principal.Windows");

                if (windowsIdentityType is null || windowsPrincipalType is null)
                    return false;

                var getCurrentMethod = windowsIdentityType.GetMethod("GetCurrent", Type.EmptyTypes);
                if (getCurrentMethod is null)
                    return false;

                var identity = getCurrentMethod.Invoke(null, null);
                if (identity is null)
                    return false;

                var principal = Activator.CreateInstance(windowsPrincipalType, identity);
                var isInRoleMethod = windowsPrincipalType.GetMethod("IsInRole", new[] { typeof(int) });
                if (isInRoleMethod is null)
                    return false;

                const int administratorsRole = 0x220; // WindowsBuiltInRole.Administrator
                var inRole = isInRoleMethod.Invoke(principal, new object[] { administratorsRole });

                (identity as IDisposable)?.Dispose();
                return inRole is bool isAdmin && isAdmin;
            }
            catch
            {
                return false;
            }
        }
        else if (OperatingSystem.IsLinux() || OperatingSystem.IsMacOS())
        {
            try
            {
                // On Linux and macOS only the user name root counts as elevated; other privileged
                // accounts return false.
                return Environment.UserName == "root";
            }
            catch
            {
                return false;
            }
        }
        return false;
    }

    public static bool IsInstallDirectoryWritable()
    {
        try
        {
            var installDir = GetInstallDirectory();
            // A new GUID in the name avoids colliding with an existing file. The probe is written
            // and then deleted, and any failure along the way, including in GetInstallDirectory,
            // returns false.
            var testFile = Path.Combine(installDir, $".update_test_{Guid.NewGuid():N}");
            File.WriteAllText(testFile, "test");
            File.Delete(testFile);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static long GetAvailableDiskSpace()
    {
        try
        {
            var installDir = GetInstallDirectory();
            // Reports free space on the drive holding the install folder. A value of -1 means it
            // could not be read, so callers must not treat a negative value as a size.
            var driveInfo = new DriveInfo(Path.GetPathRoot(installDir)!);
            return driveInfo.AvailableFreeSpace;
        }
        catch
        {
            return -1;
        }
    }

    public static string GetUpdaterPath()
    {
        var installDir = GetInstallDirectory();
        // Only Windows gets the .exe name; every other platform, including an unknown one, uses
        // the bare name in the install folder.
        var updaterName = CurrentPlatform == PlatformType.Windows
            ? "GARVARIA.Updater.exe"
            : "GARVARIA.Updater";

        return Path.Combine(installDir, updaterName);
    }
}
