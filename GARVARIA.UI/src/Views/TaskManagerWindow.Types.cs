using CommunityToolkit.Mvvm.ComponentModel;

namespace GARVARIA.UI.Views;

/// <summary>
/// GPU facts the task manager shows and exports; a value that can't be read stays "N/A".
/// </summary>
public sealed class GpuInfoData
{
    public string Name { get; set; } = "N/A";
    public string Vendor { get; set; } = "N/A";
    public string Vram { get; set; } = "N/A";
    public string Driver { get; set; } = "N/A";
    public string Api { get; set; } = "N/A";
    public string Resolution { get; set; } = "N/A";
    public string MemoryUsed { get; set; } = "N/A";
    public string Utilization { get; set; } = "N/A";
    public string Temperature { get; set; } = "N/A";
}

/// <summary>
/// The previous CPU-time sample of one thread, for its CPU share between two refreshes.
/// </summary>
public sealed class ThreadStats
{
    public TimeSpan LastTotalProcessorTime { get; set; }
    public DateTime LastUpdate { get; set; }
}

/// <summary>
/// One row of the threads grid; live rows are updated in place, so the values notify.
/// </summary>
public sealed class ThreadDetailInfo : ObservableObject
{
    private string _state = string.Empty;
    private string _priority = string.Empty;
    private string _waitReason = string.Empty;
    private string _cpuTime = string.Empty;
    private string _cpuUsage = string.Empty;

    public int Id { get; set; }
    public string State { get => _state; set => SetProperty(ref _state, value); }
    public string Priority { get => _priority; set => SetProperty(ref _priority, value); }
    public string WaitReason { get => _waitReason; set => SetProperty(ref _waitReason, value); }
    public string CpuTime { get => _cpuTime; set => SetProperty(ref _cpuTime, value); }
    public string CpuUsage { get => _cpuUsage; set => SetProperty(ref _cpuUsage, value); }
    public string StartTime { get; set; } = string.Empty;
    public string ContextSwitches { get; set; } = string.Empty;
}

/// <summary>
/// One row of the modules grid.
/// </summary>
public sealed class ModuleInfo
{
    public string ModuleName { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public string BaseAddress { get; set; } = string.Empty;
    public string Size { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string EntryPoint { get; set; } = string.Empty;
}

/// <summary>
/// A row of the account devices grid (the window keeps the list; nothing fills it).
/// </summary>
public sealed class AccountDeviceInfo
{
}
