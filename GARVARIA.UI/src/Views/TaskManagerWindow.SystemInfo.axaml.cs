/*
 * Gathers GPU, thread, module, platform and account details for the task manager window, and
 * formats sizes, speeds and durations for display. GetGpuInfo runs a platform-specific
 * command-line tool and parses its text output into a GpuInfoData. The export handler and the
 * refresh handler use the same getters and formatters as the live view. Account details are read
 * on a worker thread and then posted to the UI thread. Reads of _currentProcess assume it was set
 * before these members run, and OnClosed disposes it.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Microsoft.Win32;
using GARVARIA.Infrastructure.Services;

namespace GARVARIA.UI.Views;

public partial class TaskManagerWindow : Window
{
    #region GPU Info

    /// <summary>
    /// Returns whatever fields could be parsed before a failure, since the outer catch swallows
    /// every exception and still returns the partly filled object.
    /// </summary>
    private GpuInfoData GetGpuInfo()
    {
        var data = new GpuInfoData();
        try
        {
            if (OperatingSystem.IsMacOS())
            {
                var psi = new ProcessStartInfo
                {
                    FileName = "system_profiler",
                    Arguments = "SPDisplaysDataType",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using var proc = Process.Start(psi);
                if (proc != null)
                {
                    var output = proc.StandardOutput.ReadToEnd();
                    // Reading the whole stream before waiting avoids a deadlock where the child
                    // blocks on a full output pipe. By the time the wait starts, the output has
                    // already ended.
                    proc.WaitForExit(5000);
                    var lines = output.Split('\n');
                    // Each trimmed line is matched by prefix, and a later matching line overwrites
                    // an earlier one. "VRAM" and "Total Number of Cores:" both feed Vram, taking
                    // the text after the last colon. For example, "VRAM (Total): 8 GB" gives "8
                    // GB".
                    foreach (var rawLine in lines)
                    {
                        var line = rawLine.Trim();
                        if (line.StartsWith("Chipset Model:")) data.Name = line.Replace("Chipset Model:", "").Trim();
                        else if (line.StartsWith("Vendor:")) data.Vendor = line.Replace("Vendor:", "").Trim();
                        else if (line.StartsWith("VRAM") || line.StartsWith("Total Number of Cores:"))
                            data.Vram = line.Split(':').LastOrDefault()?.Trim() ?? "N/A";
                        else if (line.StartsWith("Metal Family:") || line.StartsWith("Metal Support:") || line.StartsWith("Metal:"))
                            data.Api = line.Split(':').LastOrDefault()?.Trim() ?? "N/A";
                        else if (line.StartsWith("Resolution:"))
                            data.Resolution = line.Replace("Resolution:", "").Trim();
                        else if (line.StartsWith("Display Type:") && data.Resolution == "N/A")
                            data.Resolution = line.Replace("Display Type:", "").Trim();
                    }
                    // The fallback runs only while Name still equals "N/A". It takes the first
                    // non-empty line that has no colon and is not a "Graphics" or "Displays"
                    // heading, which in this output is a bare section title.
                    if (data.Name == "N/A")
                    {
                        foreach (var rawLine in lines)
                        {
                            var line = rawLine.Trim();
                            if (!string.IsNullOrEmpty(line) && !line.Contains(":") &&
                                !line.StartsWith("Graphics") && !line.StartsWith("Displays"))
                            { data.Name = line; break; }
                        }
                    }
                    data.Driver = "Built-in (macOS)";
                    if (data.Api == "N/A") data.Api = "Metal Supported";
                }
                return data;
            }

            // The wmic path below runs only when the nvidia-smi block throws, such as when the
            // tool cannot be started. If nvidia-smi runs but prints fewer than six fields, the
            // data is returned unchanged.
            if (OperatingSystem.IsWindows())
            {
                // Coba nvidia-smi dulu untuk GPU NVIDIA
                try
                {
                    var psi = new ProcessStartInfo
                    {
                        FileName = "nvidia-smi",
                        Arguments = "--query-gpu=name,driver_version,memory.total,memory.used,utilization.gpu,temperature.gpu --format=csv,noheader,nounits",
                        RedirectStandardOutput = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
                    using var proc = Process.Start(psi);
                    if (proc != null)
                    {
                        var output = proc.StandardOutput.ReadToEnd();
                        proc.WaitForExit(3000);
                        // The whole output is split on commas, so only the first six fields are
                        // read. With noheader and nounits, "GeForce X, 551.23, 8192, 1024, 37, 55"
                        // becomes Vram "8192 MB", MemoryUsed "1024 MB", Utilization "37%" and
                        // Temperature "55°C".
                        var parts = output.Trim().Split(',');
                        if (parts.Length >= 6)
                        {
                            data.Name = parts[0].Trim();
                            data.Driver = parts[1].Trim();
                            data.Vram = parts[2].Trim() + " MB";
                            data.MemoryUsed = parts[3].Trim() + " MB";
                            data.Utilization = parts[4].Trim() + "%";
                            data.Temperature = parts[5].Trim() + "°C";
                            data.Vendor = "NVIDIA";
                            data.Api = "DirectX 12 / Vulkan";
                        }
                    }
                }
                catch
                {
                    // Fallback ke wmic
                    try
                    {
                        var psi = new ProcessStartInfo
                        {
                            FileName = "wmic",
                            Arguments = "path win32_VideoController get Name,AdapterRAM,DriverVersion,VideoProcessor /format:csv",
                            RedirectStandardOutput = true,
                            UseShellExecute = false,
                            CreateNoWindow = true
                        };
                        using var proc = Process.Start(psi);
                        if (proc != null)
                        {
                            var output = proc.StandardOutput.ReadToEnd();
                            proc.WaitForExit(3000);
                            // Blank lines are dropped so lines[0] is the CSV header and lines[1]
                            // is the first adapter. Any further adapters are ignored.
                            var lines = output.Split('\n').Where(l => !string.IsNullOrWhiteSpace(l)).ToArray();
                            if (lines.Length >= 2)
                            {
                                // wmic's CSV format puts the Node column first and lists the
                                // requested properties alphabetically. That is why index 1 is
                                // AdapterRAM, 2 is DriverVersion and 3 is Name. Vram stays
                                // unchanged when AdapterRAM is not a number.
                                var parts = lines[1].Split(',');
                                if (parts.Length >= 4)
                                {
                                    if (long.TryParse(parts[1].Trim(), out var ram))
                                        data.Vram = FormatBytes(ram);
                                    data.Driver = parts[2].Trim();
                                    data.Name = parts[3].Trim();
                                }
                            }
                        }
                    }
                    catch { }
                    // Api is set to "DirectX" in this branch even when the wmic attempt itself
                    // failed.
                    data.Api = "DirectX";
                }
                return data;
            }

            if (OperatingSystem.IsLinux())
            {
                try
                {
                    var psi = new ProcessStartInfo
                    {
                        FileName = "lspci",
                        Arguments = "-v",
                        RedirectStandardOutput = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
                    using var proc = Process.Start(psi);
                    if (proc != null)
                    {
                        var output = proc.StandardOutput.ReadToEnd();
                        proc.WaitForExit(3000);
                        var lines = output.Split('\n');
                        // The first line mentioning "VGA" or "3D" is taken as the device line, and
                        // its name is the text after the last colon. For example, "00:02.0 VGA
                        // compatible controller: Foo Graphics" yields "Foo Graphics".
                        foreach (var line in lines)
                        {
                            if (line.Contains("VGA") || line.Contains("3D"))
                            {
                                data.Name = line.Split(':').LastOrDefault()?.Trim() ?? "N/A";
                                break;
                            }
                        }
                    }
                }
                catch { }
                data.Api = "Vulkan / OpenGL";
            }
        }
        catch (Exception) { }
        return data;
    }

    /// <summary>
    /// This is async void, so exceptions thrown by GetAccountInfo inside the task are not observed
    /// by any caller. The account lookup runs on the thread pool, and only the resulting values are
    /// marshalled back to the UI thread.
    /// </summary>
    private async void LoadDevicesInfoAsync()
    {
        await System.Threading.Tasks.Task.Run(() =>
        {
            var accountInfo = GARVARIA.Infrastructure.Services.DragonflyService.Instance.GetAccountInfo();

            // Controls may only be touched on the UI thread, so all text updates are posted there
            // rather than set from the worker.
            Dispatcher.UIThread.Post(() =>
            {
                if (accountInfo.IsLoggedIn)
                {
                    DevAccountIdText.Text = accountInfo.SubAccount.ToString();
                    // When the account has no name, the holder falls back to the formatted session
                    // identity from BriveTraClientService.
                    var holder = string.IsNullOrWhiteSpace(accountInfo.Name)
                        ? FormatSessionUser(GARVARIA.Infrastructure.Services.BriveTraClientService.Instance.CurrentSessionIdentity)
                        : accountInfo.Name;
                    DevAccountHolderText.Text = holder;
                    DevServerText.Text = GetServerCompanyName();
                    DevLoginTimeText.Text = accountInfo.LoginTime.ToString("yyyy-MM-dd HH:mm:ss");
                    DevAccountModeText.Text = accountInfo.MemberGroup;
                }
                else
                {
                    DevAccountIdText.Text = "Not logged in";
                    DevAccountHolderText.Text = "—";
                    DevServerText.Text = "—";
                    DevLoginTimeText.Text = "—";
                    DevAccountModeText.Text = "—";
                }
            });
        });
    }

    private void UpdateStatus()
    {
        var time = DateTime.Now;
        var platformName = GetPlatformName();
        // The null-forgiving operator assumes _currentProcess is already assigned. A null here
        // throws NullReferenceException.
        StatusText.Text = $"Last updated: {time:HH:mm:ss} | {platformName} | {_currentProcess!.ProcessName}";
    }

    /// <summary>
    /// Resolves a display name for the current base URL in three stages: exact URL match against
    /// the active companies, then a host-only match, then the first host label. Any exception
    /// yields "Connected Server".
    /// </summary>
    private static string GetServerCompanyName()
    {
        try
        {
            var baseUrl = GARVARIA.Infrastructure.Services.BriveTraClientService.Instance.CurrentBaseUrl;
            if (string.IsNullOrEmpty(baseUrl)) return "—";

            // Try to match known company API URLs via CompaniesRepository
            var companies = GARVARIA.Infrastructure.Services.CompaniesRepository.Instance.GetActiveCompanies();
            foreach (var company in companies)
            {
                if (!string.IsNullOrEmpty(company.ApiBaseUrl))
                {
                    var companyUrl = company.ApiBaseUrl.TrimEnd('/');
                    var baseCompare = baseUrl.TrimEnd('/');

                    if (string.Equals(companyUrl, baseCompare, StringComparison.OrdinalIgnoreCase))
                        return company.CompanyName;

                    // If the full URLs differ but both parse as absolute URIs with the same host,
                    // the company still matches even when the paths or ports differ.
                    if (Uri.TryCreate(companyUrl, UriKind.Absolute, out var cUri) &&
                        Uri.TryCreate(baseCompare, UriKind.Absolute, out var bUri) &&
                        string.Equals(cUri.Host, bUri.Host, StringComparison.OrdinalIgnoreCase))
                        return company.CompanyName;
                }
            }

            // Fallback: extract host from URL
            if (Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri))
                return uri.Host.Split('.')[0].ToUpperInvariant();

            return "Connected Server";
        }
        catch (Exception) { return "Connected Server"; }
    }

    #endregion

    #region Platform Info

    private string GetPlatformName()
    {
        if (OperatingSystem.IsWindows()) return "Windows";
        if (OperatingSystem.IsMacOS()) return "macOS";
        if (OperatingSystem.IsLinux()) return "Linux";
        return "Unknown";
    }


    #endregion

    #region Thread Info

    /// <summary>
    /// Both counters return 0 instead of throwing when the process has exited or the value cannot
    /// be read.
    /// </summary>
    private int GetThreadCount()
    {
        try { return _currentProcess!.Threads.Count; } catch { return 0; }
    }

    private int GetHandleCount()
    {
        try { return _currentProcess!.HandleCount; } catch { return 0; }
    }

    private string GetThreadState(ProcessThread thread)
    {
        try
        {
            var state = thread.ThreadState;
            return state.ToString();
        }
        catch { return "Unknown"; }
    }

    private string GetThreadPriority(ProcessThread thread)
    {
        try
        {
            // Shows the base and current priority side by side, such as "8 / 10". The current
            // value can be raised above the base.
            return $"{thread.BasePriority} / {thread.CurrentPriority}";
        }
        catch { return "N/A"; }
    }

    private string GetWaitReason(ProcessThread thread)
    {
        try
        {
            // WaitReason is read only for threads in the Wait state, because Process throws
            // InvalidOperationException when it is read for a thread that is not waiting.
            if (thread.ThreadState == System.Diagnostics.ThreadState.Wait)
            {
                var reason = thread.WaitReason;
                return reason.ToString();
            }
            return "-";
        }
        catch { return "N/A"; }
    }

    private string GetThreadStartTime(ProcessThread thread)
    {
        // StartTime is gated to Windows here. On other platforms the method returns "N/A" without
        // touching the property.
        if (!OperatingSystem.IsWindows()) return "N/A";
        try
        {
            var startTime = thread.StartTime;
            return startTime.ToString("HH:mm:ss");
        }
        catch { return "N/A"; }
    }

    #endregion

    #region Module Info

    private string GetProcessPath()
    {
        // MainModule can throw when the module list is not accessible. Both a thrown error and a
        // null module produce "N/A".
        try { return _currentProcess!.MainModule?.FileName ?? "N/A"; } catch { return "N/A"; }
    }

    private string GetModuleVersion(ProcessModule module)
    {
        try { return module.FileVersionInfo?.FileVersion ?? "N/A"; } catch { return "N/A"; }
    }

    private string GetBaseAddress(ProcessModule module)
    {
        // Addresses are shown as unpadded upper-case hex, such as 0x7FF6A0000000.
        try { return $"0x{module.BaseAddress.ToInt64():X}"; } catch { return "N/A"; }
    }

    private string GetEntryPoint(ProcessModule module)
    {
        try { return $"0x{module.EntryPointAddress.ToInt64():X}"; } catch { return "N/A"; }
    }

    /// <summary>
    /// The page-fault count is looked up by reflection on the runtime Process type. When no such
    /// property exists, or reading it fails, the method returns "N/A". A found value is formatted
    /// with group separators, such as 1234567 shown as "1,234,567" under an English culture.
    /// </summary>
    private string GetPageFaultCount()
    {
        try
        {
            if (!OperatingSystem.IsWindows()) return "N/A (Windows only)";

            try
            {
                var prop = _currentProcess!.GetType().GetProperty("PageFaultCount");
                if (prop != null)
                {
                    var val = prop.GetValue(_currentProcess);
                    if (val != null)
                        return Convert.ToInt64(val).ToString("N0");
                }
            }
            catch { }

            return "N/A";
        }
        catch { return "N/A"; }
    }

    #endregion

    #region Utility

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or TB is reached. For example, 1536 gives
    /// "1.50 KB", and values past the TB range stay in TB, such as "2,048.00 TB". Negative input
    /// never enters the loop and prints in B.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes == 0) return "0 B";
        string[] sizes = { "B", "KB", "MB", "GB", "TB" };
        double len = bytes;
        int order = 0;
        while (len >= 1024 && order < sizes.Length - 1) { order++; len /= 1024; }
        return $"{len:N2} {sizes[order]}";
    }

    /// <summary>
    /// The result has no per-second suffix. For example, 500 gives "500 B", 1536 gives "1.5 KB" and
    /// 3145728 gives "3.00 MB".
    /// </summary>
    private static string FormatSpeed(long bytesPerSecond)
    {
        if (bytesPerSecond < 1024) return $"{bytesPerSecond} B";
        if (bytesPerSecond < 1048576) return $"{bytesPerSecond / 1024.0:F1} KB";
        return $"{bytesPerSecond / 1048576.0:F2} MB";
    }

    /// <summary>
    /// Uses decimal (1000-based) steps and rounds to whole units, so 2,400,000,000 gives "2 Gbps"
    /// and 950 gives "950 bps".
    /// </summary>
    private static string FormatLinkSpeed(long bitsPerSecond)
    {
        if (bitsPerSecond >= 1_000_000_000) return $"{bitsPerSecond / 1_000_000_000.0:F0} Gbps";
        if (bitsPerSecond >= 1_000_000) return $"{bitsPerSecond / 1_000_000.0:F0} Mbps";
        if (bitsPerSecond >= 1_000) return $"{bitsPerSecond / 1_000.0:F0} Kbps";
        return $"{bitsPerSecond} bps";
    }

    /// <summary>
    /// Only the three most significant units are shown. For example, 1 day 2 h 3 min 4 s gives "1d
    /// 02h 03m", 90 s gives "01m 30s" and 5.25 s gives "05.250s".
    /// </summary>
    private static string FormatTimeSpan(TimeSpan ts)
    {
        if (ts.TotalDays >= 1) return $"{(int)ts.TotalDays}d {ts.Hours:D2}h {ts.Minutes:D2}m";
        if (ts.TotalHours >= 1) return $"{(int)ts.TotalHours}h {ts.Minutes:D2}m {ts.Seconds:D2}s";
        if (ts.TotalMinutes >= 1) return $"{ts.Minutes:D2}m {ts.Seconds:D2}s";
        return $"{ts.Seconds:D2}.{ts.Milliseconds:D3}s";
    }

    #endregion

    #region Event Handlers

    private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press starts a window drag. Other buttons pass through.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }

    private void RefreshButton_Click(object? sender, RoutedEventArgs e)
    {
        LoadModules();
        RefreshAllInfo();
        // The GPU-loaded flag is cleared ahead of the GPU load call, so that call sees it as
        // false. The status text is set immediately, while the async loads may still be running.
        _gpuInfoLoaded = false;
        LoadGpuInfoAsync();
        LoadDevicesInfoAsync();
        LoadCpuInfoOnceAsync();
        StatusText.Text = $"Refreshed manually at {DateTime.Now:HH:mm:ss}";
    }

    private async void ExportButton_Click(object? sender, RoutedEventArgs e)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        // Export needs a top-level with a storage provider. Without one, the click does nothing.
        if (topLevel is { StorageProvider: not null })
        {
            var file = await topLevel.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Export Task Manager Report",
                DefaultExtension = "txt",
                FileTypeChoices = new[]
                {
                    new FilePickerFileType("Text Files") { Patterns = new[] { "*.txt" } },
                    new FilePickerFileType("CSV Files") { Patterns = new[] { "*.csv" } }
                }
            });

            // The file is null when the picker is cancelled. The report is written as the same
            // plain-text layout whether the .txt or .csv type was chosen.
            if (file != null)
            {
                try
                {
                // Writing goes through the local file-system path of the picked item. Any failure,
                // including during GetGpuInfo or the process reads, lands in the catch below and
                // is shown in the status text.
                using (var sw = new System.IO.StreamWriter(file.Path.LocalPath))
                {
                    sw.WriteLine("=== GARVARIA Task Manager Report ===");
                    sw.WriteLine($"Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                    sw.WriteLine();
                    sw.WriteLine("--- Process Info ---");
                    sw.WriteLine($"Name: {_currentProcess!.ProcessName}");
                    sw.WriteLine($"PID: {_currentProcess.Id}");
                    sw.WriteLine($"Start Time: {_currentProcess.StartTime}");
                    sw.WriteLine($"Uptime: {DateTime.Now - _currentProcess.StartTime}");
                    sw.WriteLine($"Working Set: {FormatBytes(_currentProcess.WorkingSet64)}");
                    sw.WriteLine($"Peak Working Set: {FormatBytes(_currentProcess.PeakWorkingSet64)}");
                    sw.WriteLine($"Private Bytes: {FormatBytes(_currentProcess.PrivateMemorySize64)}");
                    sw.WriteLine($"Virtual Memory: {FormatBytes(_currentProcess.VirtualMemorySize64)}");
                    sw.WriteLine($"Paged Memory: {FormatBytes(_currentProcess.PagedMemorySize64)}");
                    sw.WriteLine($"Nonpaged: {FormatBytes(_currentProcess.NonpagedSystemMemorySize64)}");
                    sw.WriteLine($"Threads: {_currentProcess.Threads.Count}");
                    sw.WriteLine($"Handles: {_currentProcess.HandleCount}");
                    sw.WriteLine();
                    sw.WriteLine("--- CPU ---");
                    sw.WriteLine($"Processor: {_cachedProcessorName ?? GetProcessorName()}");
                    sw.WriteLine($"Logical Cores: {Environment.ProcessorCount}");
                    sw.WriteLine($"Architecture: {System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture}");
                    sw.WriteLine();
                    sw.WriteLine("--- GPU ---");
                    // GPU details are gathered again here, starting the external tools
                    // synchronously, so the UI thread waits for them while the report is written.
                    var gi = GetGpuInfo();
                    sw.WriteLine($"Name: {gi.Name}");
                    sw.WriteLine($"Vendor: {gi.Vendor}");
                    sw.WriteLine($"VRAM: {gi.Vram}");
                    sw.WriteLine($"Driver: {gi.Driver}");
                    sw.WriteLine($"API: {gi.Api}");
                    sw.WriteLine($"Resolution: {gi.Resolution}");
                    sw.WriteLine();
                    sw.WriteLine("--- Network ---");
                    // Received and sent totals are summed over interfaces that are up and not
                    // loopback. The interface list is enumerated separately for each line.
                    sw.WriteLine($"Downloaded: {FormatBytes(NetworkInterface.GetAllNetworkInterfaces().Where(ni => ni.OperationalStatus == OperationalStatus.Up && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback).Sum(ni => ni.GetIPStatistics().BytesReceived))}");
                    sw.WriteLine($"Sent: {FormatBytes(NetworkInterface.GetAllNetworkInterfaces().Where(ni => ni.OperationalStatus == OperationalStatus.Up && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback).Sum(ni => ni.GetIPStatistics().BytesSent))}");
                    sw.WriteLine();
                    sw.WriteLine("--- Current Account ---");

                    sw.WriteLine();
                    sw.WriteLine("--- Platform ---");
                    sw.WriteLine($"Platform: {GetPlatformName()}");
                    sw.WriteLine($"Machine: {Environment.MachineName}");
                    sw.WriteLine($"OS: {Environment.OSVersion}");
                    sw.WriteLine($"Runtime: {Environment.Version}");

                    sw.WriteLine();
                    sw.WriteLine("--- Threads ---");
                    foreach (ProcessThread thread in _currentProcess.Threads)
                    {
                        // Each thread line uses the same guarded getters as the view, so a thread
                        // that cannot be read shows "Unknown" or "N/A" instead of aborting the
                        // export.
                        sw.WriteLine($"  TID {thread!.Id}: State={GetThreadState(thread)}, Priority={GetThreadPriority(thread)}, Wait={GetWaitReason(thread)}");
                    }

                    sw.WriteLine();
                    sw.WriteLine("--- Modules ---");
                    // Modules are listed with their base address in hex and their in-memory size
                    // in FormatBytes units. Null entries are skipped.
                    foreach (ProcessModule? module in _currentProcess.Modules)
                    {
                        if (module != null)
                            sw.WriteLine($"  {module.ModuleName} | Base=0x{module.BaseAddress:X} | Size={FormatBytes(module.ModuleMemorySize)} | Path={module.FileName}");
                    }
                }

                StatusText.Text = $"Report exported to {file.Path.LocalPath}";
                }
                catch (Exception ex)
                {
                    StatusText.Text = $"Export failed: {ex.Message}";
                }
            }
        }
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        // The timer is stopped before Close so no refresh tick runs against a closing window.
        _refreshTimer.Stop();
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Closing by any route ends here, so the timer is stopped and the process handle disposed
        // even when the close button was not used. The null-conditional operator allows the
        // process to be unset.
        _refreshTimer.Stop();
        _currentProcess?.Dispose();
        base.OnClosed(e);
    }

    #endregion

    /// <summary>
    /// Resets every GPU field, including the live usage, memory and temperature readouts, to "N/A".
    /// </summary>
    private void SetGpuNA()
    {
        GpuNameText.Text = "N/A";
        GpuVendorText.Text = "N/A";
        GpuVramText.Text = "N/A";
        GpuDriverText.Text = "N/A";
        GpuApiText.Text = "N/A";
        GpuResolutionText.Text = "N/A";
        GpuUsageText.Text = "N/A";
        GpuUtilizationText.Text = "N/A";
        GpuMemoryUsedText.Text = "N/A";
        GpuTemperatureText.Text = "N/A";
    }

    private void SetDeviceInfo()
    {
        DevCurrentDeviceText.Text = Environment.MachineName;
        DevOsVersionText.Text = $"{GetPlatformName()} {Environment.OSVersion.Version}";
    }

    /// <summary>
    /// Sets the same placeholder texts that LoadDevicesInfoAsync uses when no account is logged in.
    /// </summary>
    private void SetDeviceInfoEmpty()
    {
        DevAccountIdText.Text = "Not logged in";
        DevAccountHolderText.Text = "—";
        DevServerText.Text = "—";
        DevLoginTimeText.Text = "—";
        DevAccountModeText.Text = "—";
    }
}
