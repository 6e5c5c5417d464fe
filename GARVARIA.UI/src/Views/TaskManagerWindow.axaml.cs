/*
 * Shows live diagnostics for the running process: header counters, threads, loaded modules, memory
 * and GC figures, process and CPU details, and traffic on one network adapter. The constructor
 * binds three observable collections to the grids, takes memory and network baselines, starts a
 * one-second DispatcherTimer and runs a first full refresh, after which every tick repeats
 * RefreshAllInfo on the UI thread. CPU percentages and network speeds are deltas against values
 * stored on the previous sample, so those fields carry state from one tick to the next. Modules
 * are read once, while the processor name and GPU details are loaded on the thread pool and finish
 * after their await.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace GARVARIA.UI.Views
{
    public partial class TaskManagerWindow : Window
    {
        /// <summary>
        /// A DispatcherTimer raises Tick on the UI thread, so RefreshAllInfo can set control text
        /// directly.
        /// </summary>
        private readonly DispatcherTimer _refreshTimer;
        /// <summary>
        /// Bound as ItemsSource in the constructor; because these are observable collections, the
        /// grids follow adds and removes without being rebound.
        /// </summary>
        private readonly ObservableCollection<ModuleInfo> _modules = new();
        private readonly ObservableCollection<ThreadDetailInfo> _threads = new();
        private readonly ObservableCollection<AccountDeviceInfo> _accountDevices = new();
        /// <summary>
        /// Previous CPU-time sample per thread ID, used by UpdateThreads to turn total processor
        /// time into a percentage; an entry is dropped when its thread disappears.
        /// </summary>
        private readonly Dictionary<int, ThreadStats> _threadStats = new();
        private Process _currentProcess;
        /// <summary>
        /// Previous process-wide sample for the CPU percentage in UpdateHeaderStats; a zero
        /// processor time marks that no sample has been taken yet.
        /// </summary>
        private DateTime _lastCpuTime = DateTime.UtcNow;
        private TimeSpan _lastTotalProcessorTime = TimeSpan.Zero;
        /// <summary>
        /// Allocation count taken in the constructor and subtracted in UpdateMemoryDetails, so the
        /// display shows only bytes allocated since the window opened.
        /// </summary>
        private readonly long _initialAllocatedBytes;
        /// <summary>
        /// Adapter chosen on the last sample; UpdateNetworkInfo compares its Id with the new choice
        /// to detect a switch.
        /// </summary>
        private NetworkInterface? _activeNetworkInterface;
        /// <summary>
        /// Counters from the previous tick; the difference to the current counters is the per-tick
        /// speed.
        /// </summary>
        private long _lastBytesReceived;
        private long _lastBytesSent;
        /// <summary>
        /// Highest per-tick values seen since the window opened; they are not reset when the
        /// adapter changes.
        /// </summary>
        private long _peakDownloadSpeed;
        private long _peakUploadSpeed;
        /// <summary>
        /// Local time, compared against DateTime.Now for the session duration shown in the network
        /// panel.
        /// </summary>
        private readonly DateTime _netSessionStart = DateTime.Now;
        /// <summary>
        /// Counters at the moment the current adapter was first chosen; session totals are measured
        /// from these.
        /// </summary>
        private long _sessionStartBytesReceived;
        private long _sessionStartBytesSent;
        /// <summary>
        /// Null until LoadCpuInfoOnceAsync completes; UpdateCpuInfo shows a placeholder until then.
        /// </summary>
        private string? _cachedProcessorName;
        private bool _gpuInfoLoaded;

        public TaskManagerWindow()
        {
            // Must run first so that named controls such as ThreadsDataGrid exist before the lines
            // below use them.
            InitializeComponent();

            _currentProcess = Process.GetCurrentProcess();
            // The precise count (true) gives an exact baseline for the allocated-since-start
            // figure.
            _initialAllocatedBytes = GC.GetTotalAllocatedBytes(true);

            ThreadsDataGrid.ItemsSource = _threads;
            ModulesDataGrid.ItemsSource = _modules;
            DevicesDataGrid.ItemsSource = _accountDevices;
            // Stores the adapter and its counters, so the first UpdateNetworkInfo sees no adapter
            // switch and measures from this baseline.
            InitializeNetworkMonitoring();

            // A tick cannot run until the constructor returns and frees the UI thread, so starting
            // the timer before the first loads does not interleave with them.
            _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _refreshTimer.Tick += RefreshTimer_Tick;
            _refreshTimer.Start();

            // Modules are loaded only here; later ticks never refresh the module list.
            LoadModules();
            // Fills every panel at once instead of waiting a second for the first tick; the CPU
            // percentage reads 0.00% on this pass because no earlier sample exists.
            RefreshAllInfo();
            // These three are async void: each returns at its first await and finishes later, and
            // each catches its own exceptions.
            LoadGpuInfoAsync();
            LoadDevicesInfoAsync();
            LoadCpuInfoOnceAsync();
        }

        private void RefreshTimer_Tick(object? sender, EventArgs e)
        {
            RefreshAllInfo();
        }

        /// <summary>
        /// Runs the panel updates in a fixed order: UpdateHeaderStats must come before
        /// UpdateCpuInfo, which copies the CPU percentage text it writes. The shown updates each
        /// catch their own exceptions, so an error reaching this handler comes from Process.Refresh
        /// or UpdateStatus.
        /// </summary>
        private void RefreshAllInfo()
        {
            try
            {
                // Process caches its property values, so without Refresh the memory, thread and
                // time figures would stay at their first reading.
                _currentProcess.Refresh();
                UpdateHeaderStats();
                UpdateThreads();
                UpdateMemoryDetails();
                UpdatePerformanceInfo();
                UpdateCpuInfo();
                UpdateNetworkInfo();
                UpdateStatus();
            }
            catch (Exception ex)
            {
                StatusText.Text = $"Error: {ex.Message}";
            }
        }

        private void UpdateHeaderStats()
        {
            try
            {
                var platform = GetPlatformName();
                ProcessNameText.Text = $"Process: {_currentProcess.ProcessName} (PID: {_currentProcess.Id}) - {platform}";
                ThreadCountText.Text = $"{GetThreadCount()}";
                HandleCountText.Text = $"{GetHandleCount():N0}";
                MemoryUsageText.Text = FormatBytes(_currentProcess.WorkingSet64);

                DateTime now = DateTime.UtcNow;
                TimeSpan currentTotalProcessorTime = _currentProcess.TotalProcessorTime;

                // A zero stored time marks the first sample, for which no interval exists yet.
                if (_lastTotalProcessorTime != TimeSpan.Zero)
                {
                    double cpuUsedMs = (currentTotalProcessorTime - _lastTotalProcessorTime).TotalMilliseconds;
                    double totalMsPassed = (now - _lastCpuTime).TotalMilliseconds;
                    // Percent of all cores: CPU time used divided by wall time multiplied by core
                    // count. For example, 500 ms of CPU over 1000 ms on 4 cores gives 500 / 4000 *
                    // 100 = 12.5%.
                    double cpuUsageTotal = cpuUsedMs / (totalMsPassed * Environment.ProcessorCount) * 100;
                    // Clamped to 0..100 so a short or irregular interval cannot show an impossible
                    // value.
                    cpuUsageTotal = Math.Max(0, Math.Min(100, cpuUsageTotal));
                    CpuUsageText.Text = $"{cpuUsageTotal:F2}%";
                }
                else
                {
                    CpuUsageText.Text = "0.00%";
                }

                // Stored on every pass, including the first, so the next tick measures from here.
                _lastCpuTime = now;
                _lastTotalProcessorTime = currentTotalProcessorTime;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Keeps the grid in step with the live threads: rows for known IDs are updated in place,
        /// new IDs get a row, and rows whose IDs vanished are removed together with their stats.
        /// </summary>
        private void UpdateThreads()
        {
            try
            {
                HashSet<int> currentThreadIds = new();
                DateTime now = DateTime.UtcNow;

                foreach (ProcessThread thread in _currentProcess.Threads)
                {
                    // Reading a thread that has just exited can throw; such a thread is skipped
                    // for this pass, and because its ID was already added to the set, its row
                    // stays until a later pass no longer lists it.
                    try
                    {
                        currentThreadIds.Add(thread.Id);
                        double cpuUsage = 0;

                        // A thread seen for the first time has no earlier sample and shows 0.00%.
                        // Later passes apply the same formula as the header, so one thread keeping
                        // one of 8 cores busy reads about 12.5%.
                        if (_threadStats.TryGetValue(thread.Id, out ThreadStats? stats))
                        {
                            double cpuUsedMs = (thread.TotalProcessorTime - stats.LastTotalProcessorTime).TotalMilliseconds;
                            double totalMsPassed = (now - stats.LastUpdate).TotalMilliseconds;
                            // Avoids dividing by zero when two samples carry the same timestamp.
                            if (totalMsPassed > 0)
                            {
                                cpuUsage = cpuUsedMs / (totalMsPassed * Environment.ProcessorCount) * 100;
                                cpuUsage = Math.Max(0, Math.Min(100, cpuUsage));
                            }
                        }

                        // Overwritten on every pass, so the next percentage covers only the last
                        // interval.
                        _threadStats[thread.Id] = new ThreadStats
                        {
                            LastUpdate = now,
                            LastTotalProcessorTime = thread.TotalProcessorTime
                        };

                        // Linear search over the rows, repeated for each live thread.
                        ThreadDetailInfo? existingThread = _threads.FirstOrDefault(t => t.Id == thread.Id);

                        if (existingThread != null)
                        {
                            existingThread.CpuUsage = $"{cpuUsage:F2}%";
                            existingThread.CpuTime = FormatTimeSpan(thread.TotalProcessorTime);
                            existingThread.State = GetThreadState(thread);
                            existingThread.Priority = GetThreadPriority(thread);
                            existingThread.WaitReason = GetWaitReason(thread);
                        }
                        else
                        {
                            // Start time and the context-switch text are set only when the row is
                            // created; later passes leave them as they are.
                            _threads.Add(new ThreadDetailInfo
                            {
                                Id = thread.Id,
                                State = GetThreadState(thread),
                                CpuUsage = $"{cpuUsage:F2}%",
                                CpuTime = FormatTimeSpan(thread.TotalProcessorTime),
                                StartTime = GetThreadStartTime(thread),
                                Priority = GetThreadPriority(thread),
                                WaitReason = GetWaitReason(thread),
                                ContextSwitches = "N/A"
                            });
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                // Collected into a list first, because removing from _threads while enumerating it
                // would throw.
                List<ThreadDetailInfo> threadsToRemove = _threads.Where(t => !currentThreadIds.Contains(t.Id)).ToList();
                foreach (ThreadDetailInfo? threadToRemove in threadsToRemove)
                {
                    _threads.Remove(threadToRemove);
                    _threadStats.Remove(threadToRemove.Id);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Fills the module grid. On macOS only the main module is listed, with a placeholder row
        /// if even that fails; elsewhere every entry of Process.Modules is listed, and a module
        /// whose details cannot be read is skipped.
        /// </summary>
        private void LoadModules()
        {
            try
            {
                // Cleared so that a repeated call does not duplicate rows.
                _modules.Clear();

                if (OperatingSystem.IsMacOS())
                {
                    try
                    {
                        ProcessModule? mainModule = _currentProcess.MainModule;
                        if (mainModule != null)
                        {
                            FileInfo fileInfo = new(mainModule.FileName);
                            _modules.Add(new ModuleInfo
                            {
                                ModuleName = mainModule.ModuleName,
                                FilePath = mainModule.FileName,
                                Size = FormatBytes(fileInfo.Length),
                                Version = GetModuleVersion(mainModule),
                                BaseAddress = GetBaseAddress(mainModule),
                                EntryPoint = GetEntryPoint(mainModule)
                            });
                        }
                    }
                    catch (Exception) { }

                    // Guarantees at least one row on macOS.
                    if (_modules.Count == 0)
                    {
                        _modules.Add(new ModuleInfo
                        {
                            ModuleName = _currentProcess.ProcessName,
                            FilePath = "Limited on macOS",
                            Size = "N/A",
                            Version = "N/A",
                            BaseAddress = "N/A",
                            EntryPoint = "N/A"
                        });
                    }
                    return;
                }

                foreach (ProcessModule module in _currentProcess.Modules)
                {
                    try
                    {
                        FileInfo fileInfo = new(module.FileName);
                        _modules.Add(new ModuleInfo
                        {
                            ModuleName = module.ModuleName,
                            FilePath = module.FileName,
                            Size = FormatBytes(fileInfo.Length),
                            Version = GetModuleVersion(module),
                            BaseAddress = GetBaseAddress(module),
                            EntryPoint = GetEntryPoint(module)
                        });
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception)
            {
                // Reached when enumerating Modules fails as a whole; rows already added are kept,
                // and the fallback row appears only if there are none.
                if (_modules.Count == 0)
                {
                    _modules.Add(new ModuleInfo
                    {
                        ModuleName = _currentProcess.ProcessName,
                        FilePath = GetProcessPath(),
                        Size = "N/A",
                        Version = "N/A",
                        BaseAddress = "N/A",
                        EntryPoint = "N/A"
                    });
                }
            }
        }

        private void UpdateMemoryDetails()
        {
            try
            {
                WorkingSetText.Text = FormatBytes(_currentProcess.WorkingSet64);
                PeakWorkingSetText.Text = FormatBytes(_currentProcess.PeakWorkingSet64);
                PrivateBytesText.Text = FormatBytes(_currentProcess.PrivateMemorySize64);
                VirtualMemorySizeText.Text = FormatBytes(_currentProcess.VirtualMemorySize64);
                PagedMemoryText.Text = FormatBytes(_currentProcess.PagedMemorySize64);
                NonpagedMemoryText.Text = FormatBytes(_currentProcess.NonpagedSystemMemorySize64);
                PageFaultsText.Text = GetPageFaultCount();

                // False reads the current estimate without forcing a collection, which would
                // change the very figures being shown.
                long gcTotalMemory = GC.GetTotalMemory(false);
                GCTotalMemoryText.Text = FormatBytes(gcTotalMemory);
                Gen0CollectionsText.Text = GC.CollectionCount(0).ToString("N0");
                Gen1CollectionsText.Text = GC.CollectionCount(1).ToString("N0");
                Gen2CollectionsText.Text = GC.CollectionCount(2).ToString("N0");

                long totalAllocated = GC.GetTotalAllocatedBytes(false);
                // For example, 10 MB allocated at construction and 35 MB now shows 25 MB.
                long allocatedSinceStart = totalAllocated - _initialAllocatedBytes;
                AllocatedMemoryText.Text = FormatBytes(allocatedSinceStart);

                string gcMode = GCSettings.IsServerGC ? "Server GC" : "Workstation GC";
                string latencyMode = GCSettings.LatencyMode.ToString();
                GCModeText.Text = $"{gcMode} ({latencyMode})";

                // GC info as system memory metrics
                try
                {
                    GCMemoryInfo gcInfo = GC.GetGCMemoryInfo();
                    long committed = gcInfo.TotalCommittedBytes;
                    long heapSize = gcInfo.HeapSizeBytes;
                    long memLoad = gcInfo.MemoryLoadBytes;
                    long totalMem = gcInfo.TotalAvailableMemoryBytes;

                    MemSystemTotalText.Text = FormatBytes(totalMem);
                    long memAvailable = gcInfo.HighMemoryLoadThresholdBytes;
                    // Memory load as a share of total available memory: 4 GiB of 16 GiB shows
                    // 25.0%, and a zero total gives 0 instead of a division by zero.
                    double memUsagePercent = totalMem > 0 ? (double)memLoad / totalMem * 100 : 0;
                    MemGcInfoText.Text = $"Load: {memUsagePercent:F1}% | Heap: {FormatBytes(heapSize)} | Committed: {FormatBytes(committed)}";
                }
                catch
                {
                    MemSystemTotalText.Text = "N/A";
                    MemGcInfoText.Text = "N/A";
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Process and machine facts, rewritten on every tick even though most of them do not
        /// change.
        /// </summary>
        private void UpdatePerformanceInfo()
        {
            try
            {
                PerfProcessNameText.Text = $"{_currentProcess.ProcessName} (PID: {_currentProcess.Id})";
                ProcessIdText.Text = _currentProcess.Id.ToString();
                ProcessStartTimeText.Text = _currentProcess.StartTime.ToString("yyyy-MM-dd HH:mm:ss");

                // StartTime is local time, so uptime is measured against DateTime.Now rather than
                // UtcNow.
                TimeSpan uptime = DateTime.Now - _currentProcess.StartTime;
                UptimeText.Text = FormatTimeSpan(uptime);

                // Guarded on its own so a failure here shows N/A without skipping the rest of the
                // panel.
                try
                {
                    BasePriorityText.Text = _currentProcess.BasePriority.ToString();
                }
                catch
                {
                    BasePriorityText.Text = "N/A";
                }

                RespondingText.Text = _currentProcess.Responding ? "✅ Yes" : "❌ No";
                HandleCountDetailText.Text = GetHandleCount().ToString("N0");

                PerfPlatformText.Text = GetPlatformName();
                PerfMachineNameText.Text = Environment.MachineName;
                PerfOsVersionText.Text = $"{GetPlatformName()} {Environment.OSVersion.Version}";
                PerfRuntimeText.Text = $".NET {Environment.Version}";
                PerfArchText.Text = RuntimeInformation.ProcessArchitecture.ToString();
                PerfProcessorCountText.Text = Environment.ProcessorCount.ToString();

                try
                {
                    GCMemoryInfo gcInfo = GC.GetGCMemoryInfo();
                    PerfSystemRamText.Text = FormatBytes(gcInfo.TotalAvailableMemoryBytes);
                }
                catch
                {
                    PerfSystemRamText.Text = "N/A";
                }
            }
            catch (Exception)
            {
            }
        }

        private void UpdateCpuInfo()
        {
            try
            {
                // Shows the cached name, so no processor lookup happens during a tick.
                CpuProcessorNameText.Text = _cachedProcessorName ?? "Detecting...";
                CpuLogicalCoresText.Text = Environment.ProcessorCount.ToString();
                CpuArchitectureText.Text = RuntimeInformation.ProcessArchitecture.ToString();
                CpuIs64BitText.Text = Environment.Is64BitOperatingSystem ? "✅ Yes" : "❌ No";
                CpuIs64BitProcText.Text = Environment.Is64BitProcess ? "✅ Yes" : "❌ No";

                // Copies the percentage that UpdateHeaderStats wrote earlier in the same pass, so
                // both panels show the same value.
                CurrentCpuUsageText.Text = CpuUsageText.Text;
                TotalCpuTimeText.Text = FormatTimeSpan(_currentProcess.TotalProcessorTime);
                UserCpuTimeText.Text = FormatTimeSpan(_currentProcess.UserProcessorTime);
                PrivilegedCpuTimeText.Text = FormatTimeSpan(_currentProcess.PrivilegedProcessorTime);

                try
                {
                    // If the priority class cannot be read, the base priority is shown instead.
                    CpuPriorityClassText.Text = _currentProcess.PriorityClass.ToString();
                }
                catch
                {
                    CpuPriorityClassText.Text = $"Base: {_currentProcess.BasePriority}";
                }

                CpuThreadCountText.Text = GetThreadCount().ToString();

                try
                {
                    // ProcessorAffinity is read only on Windows and Linux; other platforms get a
                    // fixed text.
                    if (OperatingSystem.IsWindows() || OperatingSystem.IsLinux())
                    {
                        // A hex bit mask with one bit per allowed processor, so four processors
                        // that are all allowed read 0xF.
                        CpuAffinityText.Text = $"0x{_currentProcess.ProcessorAffinity.ToInt64():X}";
                    }
                    else
                    {
                        CpuAffinityText.Text = "N/A (macOS)";
                    }
                }
                catch
                {
                    CpuAffinityText.Text = "N/A";
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Lets the constructor start the lookup without waiting: GetProcessorName runs on the
        /// thread pool, the result is stored after the await back on the UI thread, and
        /// UpdateCpuInfo shows it on the next tick. Any failure stores Unknown.
        /// </summary>
        private async void LoadCpuInfoOnceAsync()
        {
            try
            {
                _cachedProcessorName = await Task.Run(() => GetProcessorName());
            }
            catch (Exception)
            {
                _cachedProcessorName = "Unknown";
            }
        }

        /// <summary>
        /// Tries a platform-specific source and returns the first non-empty name; every failure
        /// falls through to a generic text built from architecture and core count.
        /// </summary>
        private string GetProcessorName()
        {
            try
            {
                if (OperatingSystem.IsMacOS())
                {
                    ProcessStartInfo psi = new()
                    {
                        FileName = "sysctl",
                        Arguments = "-n machdep.cpu.brand_string",
                        RedirectStandardOutput = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
                    // Output is read to the end before WaitForExit so the child process cannot
                    // block on a full pipe; the wait that follows is capped at three seconds.
                    using (Process? proc = Process.Start(psi))
                    {
                        if (proc != null)
                        {
                            string output = proc.StandardOutput.ReadToEnd().Trim();
                            proc.WaitForExit(3000);
                            if (!string.IsNullOrEmpty(output))
                                return output;
                        }
                    }
                }
                else if (OperatingSystem.IsLinux())
                {
                    try
                    {
                        // Takes the first line that starts with "model name", ignoring case.
                        string? modelName = File.ReadAllText("/proc/cpuinfo")
                            .Split('\n')
                            .FirstOrDefault(l => l.StartsWith("model name", StringComparison.OrdinalIgnoreCase));
                        if (modelName != null)
                        {
                            // Keeps the text after the last colon, trimmed, so a line "model name
                            // : X" yields "X".
                            string? name = modelName.Split(':').LastOrDefault()?.Trim();
                            if (!string.IsNullOrEmpty(name))
                                return name;
                        }
                    }
                    catch { }
                }
                else if (OperatingSystem.IsWindows())
                {
                    // The environment variable needs no child process, so it is tried first; wmic
                    // runs only when the variable is missing or empty.
                    string? procId = Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");
                    if (!string.IsNullOrEmpty(procId))
                        return procId;

                    try
                    {
                        ProcessStartInfo psi = new()
                        {
                            FileName = "wmic",
                            Arguments = "cpu get Name /format:value",
                            RedirectStandardOutput = true,
                            UseShellExecute = false,
                            CreateNoWindow = true
                        };
                        using (Process? proc = Process.Start(psi))
                        {
                            if (proc != null)
                            {
                                string output = proc.StandardOutput.ReadToEnd();
                                proc.WaitForExit(3000);
                                // With /format:value wmic prints lines such as Name=X; the text
                                // after the last '=' is used.
                                string? nameLine = output.Split('\n').FirstOrDefault(l => l.StartsWith("Name=", StringComparison.OrdinalIgnoreCase));
                                if (nameLine != null)
                                {
                                    string? name = nameLine.Split('=').LastOrDefault()?.Trim();
                                    if (!string.IsNullOrEmpty(name))
                                        return name;
                                }
                            }
                        }
                    }
                    catch { }
                }
            }
            catch (Exception)
            {
            }

            // For example, an 8-core x64 machine gets "X64 (8 cores)".
            return $"{RuntimeInformation.ProcessArchitecture} ({Environment.ProcessorCount} cores)";
        }

        /// <summary>
        /// Only sets baselines; no text is written here, and with no adapter the counters stay at
        /// zero.
        /// </summary>
        private void InitializeNetworkMonitoring()
        {
            try
            {
                _activeNetworkInterface = GetActiveNetworkInterface();
                if (_activeNetworkInterface != null)
                {
                    IPInterfaceStatistics stats = _activeNetworkInterface.GetIPStatistics();
                    _lastBytesReceived = stats.BytesReceived;
                    _lastBytesSent = stats.BytesSent;

                    // Capture baseline at session start for Total Download/Upload
                    _sessionStartBytesReceived = stats.BytesReceived;
                    _sessionStartBytesSent = stats.BytesSent;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Picks, among adapters that are up and are neither loopback nor tunnel, the one with the
        /// most bytes received. Returns null when none qualify or when any query throws.
        /// </summary>
        private NetworkInterface? GetActiveNetworkInterface()
        {
            try
            {
                return NetworkInterface.GetAllNetworkInterfaces()
                    .Where(ni => ni.OperationalStatus == OperationalStatus.Up
                        && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback
                        && ni.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                    .OrderByDescending(ni => ni.GetIPStatistics().BytesReceived)
                    .FirstOrDefault();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Repeats the adapter choice on every tick, so the panel follows whichever adapter has
        /// received the most; a switch resets both the delta and the session baselines.
        /// </summary>
        private void UpdateNetworkInfo()
        {
            try
            {
                NetworkInterface? previousInterface = _activeNetworkInterface;
                _activeNetworkInterface = GetActiveNetworkInterface();
                // With no adapter every field gets a placeholder, and the stored counters are left
                // as they were.
                if (_activeNetworkInterface == null)
                {
                    NetworkSpeedText.Text = "N/A";
                    NetDownloadSpeedText.Text = "No active network";
                    NetUploadSpeedText.Text = "No active network";
                    NetPeakDownText.Text = "—";
                    NetPeakUpText.Text = "—";
                    NetInterfaceNameText.Text = "—";
                    NetInterfaceTypeText.Text = "—";
                    NetTotalDownloadText.Text = "—";
                    NetTotalUploadText.Text = "—";
                    NetSessionDurationText.Text = "—";
                    NetLinkSpeedText.Text = "—";
                    NetIpAddressText.Text = "—";
                    NetSubnetText.Text = "—";
                    NetMacAddressText.Text = "—";
                    return;
                }

                IPInterfaceStatistics stats = _activeNetworkInterface.GetIPStatistics();
                long currentBytesReceived = stats.BytesReceived;
                long currentBytesSent = stats.BytesSent;
                // When another adapter is chosen, its own counters become the baseline.
                if (previousInterface == null || previousInterface.Id != _activeNetworkInterface.Id)
                {
                    _lastBytesReceived = currentBytesReceived;
                    _lastBytesSent = currentBytesSent;
                    _sessionStartBytesReceived = currentBytesReceived;
                    _sessionStartBytesSent = currentBytesSent;
                }
                // The difference since the last tick is shown as a per-second speed, since ticks
                // are one second apart: 1,500,000 then 1,800,000 received bytes gives 300,000
                // bytes. Right after a switch both deltas are zero.
                long downloadSpeed = currentBytesReceived - _lastBytesReceived;
                long uploadSpeed = currentBytesSent - _lastBytesSent;

                // Negative deltas, such as after a counter reset, are shown as zero and never
                // become a peak.
                if (downloadSpeed < 0) downloadSpeed = 0;
                if (uploadSpeed < 0) uploadSpeed = 0;

                // Updated even on a clamped tick, so a counter that went backwards becomes the new
                // baseline.
                _lastBytesReceived = currentBytesReceived;
                _lastBytesSent = currentBytesSent;

                // Peaks are kept across adapter switches.
                if (downloadSpeed > _peakDownloadSpeed) _peakDownloadSpeed = downloadSpeed;
                if (uploadSpeed > _peakUploadSpeed) _peakUploadSpeed = uploadSpeed;

                // Current speeds
                NetworkSpeedText.Text = $"↓{FormatSpeed(downloadSpeed)}";
                NetDownloadSpeedText.Text = $"↓ {FormatSpeed(downloadSpeed)}/s";
                NetUploadSpeedText.Text = $"↑ {FormatSpeed(uploadSpeed)}/s";

                // Peak speeds
                NetPeakDownText.Text = $"↓ {FormatSpeed(_peakDownloadSpeed)}/s";
                NetPeakUpText.Text = $"↑ {FormatSpeed(_peakUploadSpeed)}/s";

                // Session totals (relative to the baseline of the chosen adapter)
                long sessionRx = currentBytesReceived - _sessionStartBytesReceived;
                long sessionTx = currentBytesSent - _sessionStartBytesSent;
                // Clamped so a counter that fell below the session baseline shows zero instead of
                // a negative size.
                if (sessionRx < 0) sessionRx = 0;
                if (sessionTx < 0) sessionTx = 0;
                NetTotalDownloadText.Text = FormatBytes(sessionRx);
                NetTotalUploadText.Text = FormatBytes(sessionTx);

                // Session duration
                TimeSpan sessionDuration = DateTime.Now - _netSessionStart;
                // Measured from window creation; it is not reset when the adapter changes.
                NetSessionDurationText.Text = FormatTimeSpan(sessionDuration);

                // Interface info
                NetInterfaceNameText.Text = _activeNetworkInterface.Name;
                NetInterfaceTypeText.Text = _activeNetworkInterface.NetworkInterfaceType.ToString();

                // Speed is in bits per second; a zero or negative value shows N/A.
                long linkSpeed = _activeNetworkInterface.Speed;
                NetLinkSpeedText.Text = linkSpeed > 0 ? FormatLinkSpeed(linkSpeed) : "N/A";

                // Only the first IPv4 address is shown; IPv6 addresses are ignored.
                UnicastIPAddressInformation? ipv4 = _activeNetworkInterface.GetIPProperties().UnicastAddresses
                    .FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
                NetIpAddressText.Text = ipv4?.Address.ToString() ?? "N/A";

                // Guarded on its own so a failure reading the mask leaves the other fields in
                // place.
                try
                {
                    NetSubnetText.Text = ipv4?.IPv4Mask?.ToString() ?? "N/A";
                }
                catch { NetSubnetText.Text = "N/A"; }

                byte[] macBytes = _activeNetworkInterface.GetPhysicalAddress().GetAddressBytes();
                // Bytes as uppercase hex pairs joined by colons, so bytes 10 and 27 give 0A:1B; an
                // adapter with no hardware address shows N/A.
                NetMacAddressText.Text = macBytes.Length > 0 ? string.Join(":", macBytes.Select(b => b.ToString("X2"))) : "N/A";
            }
            catch (Exception)
            {
                // Only the summary text is marked; the detail fields keep what the last successful
                // tick wrote.
                NetworkSpeedText.Text = "ERR";
            }
        }

        /// <summary>
        /// Runs the GPU loader for the current platform on the thread pool so slow queries do not
        /// block the UI; on any other platform nothing is loaded.
        /// </summary>
        private async void LoadGpuInfoAsync()
        {
            try
            {
                await Task.Run(() =>
                {
                    if (OperatingSystem.IsMacOS())
                    {
                        LoadMacOSGpuInfo();
                    }
                    else if (OperatingSystem.IsWindows())
                    {
                        LoadWindowsGpuInfo();
                    }
                    else if (OperatingSystem.IsLinux())
                    {
                        LoadLinuxGpuInfo();
                    }
                });
            }
            catch (Exception)
            {
            }
            finally
            {
                // The finally runs after the await, back on the UI thread, so StatusText can be
                // set here even when loading failed.
                _gpuInfoLoaded = true;
                StatusText.Text = "Ready";
            }
        }
    }
}
