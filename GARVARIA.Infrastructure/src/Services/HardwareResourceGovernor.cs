using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace GARVARIA.Infrastructure.Services;

public sealed class HardwareResourceGovernor : IDisposable
{
    private static readonly Lazy<HardwareResourceGovernor> LazyInstance =
        new(() => new HardwareResourceGovernor());

    public static HardwareResourceGovernor Instance => LazyInstance.Value;

    public enum PressureLevel
    {
        Normal = 0,
        Warning = 1,
        Critical = 2
    }

    public enum Subsystem
    {
        Cpu,
        Gpu,
        Ram
    }

    public readonly record struct ResourcePressure(
        double CpuUsagePercent,
        double GpuUsagePercent,
        long   RamWorkingSetBytes,
        long   ManagedHeapBytes,
        PressureLevel Cpu,
        PressureLevel Gpu,
        PressureLevel Ram,
        DateTime SampledUtc
    );

    /// <summary>
    /// Named registration of the callbacks a hot path exposes.
    /// </summary>
    private readonly record struct ResponderRegistration(
        string Name,
        Action? OnWarning,
        Action? OnCritical,
        string Tag);

    private sealed record Responder(string Name, Action? OnWarning, Action? OnCritical);

    private readonly object _gate = new();
    private readonly Process _self;
    private readonly Timer  _timer;
    private bool            _started;
    private bool            _disposed;
    private ResourcePressure _latest;

    private DateTime _lastCpuSampleUtc = DateTime.UtcNow;
    private TimeSpan _lastCpuTime;
    private readonly Queue<double> _cpuEma = new(8);

    /// <summary>
    /// Catch-all periodic full-sweep: even when pressure stays Normal, the
    /// pressure loop fires a best-effort sweep + GC at this cadence so the
    /// app doesn't drift toward the soft threshold via background noise
    /// that the event-driven path missed.
    /// </summary>
    public TimeSpan PeriodicFullSweep { get; set; } = TimeSpan.FromMinutes(2);
    private DateTime _lastPeriodicSweepUtc = DateTime.UtcNow;

    /// <summary>
    /// Responders are hot paths that know HOW to throttle (e.g. Bar builder
    /// raising push coalesce window). They register themselves here so the
    /// governor owns the *when* and each path keeps ownership of the *how*.
    /// Empty until a caller registers.
    /// </summary>
    private readonly List<Responder> _cpuResponders = new();
    private readonly List<Responder> _gpuResponders = new();

    private DateTime _lastCpuResponderUtc = DateTime.MinValue;
    private DateTime _lastGpuResponderUtc = DateTime.MinValue;
    private int _sweeping; // 0=idle, 1=running

    public double CpuWarningPercent { get; set; } = 75.0;
    public double CpuCriticalPercent { get; set; } = 92.0;
    public double GpuWarningPercent { get; set; } = 80.0;
    public double GpuCriticalPercent { get; set; } = 95.0;

    public TimeSpan SampleInterval { get; set; } = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Minimum wall-clock gap between consecutive Warning/Critical
    /// dispatches for the same subsystem. Prevents a hot path that lacks
    /// a hysteresis gate from parking itself in a hair-trigger loop. The
    /// pressure LEVEL still updates on every sample — this only gates the
    /// responder dispatch.
    /// </summary>
    public TimeSpan MinResponderCooldown { get; set; } = TimeSpan.FromSeconds(15);

    private HardwareResourceGovernor()
    {
        _self = Process.GetCurrentProcess();
        // This is the baseline for the first CPU delta. Without it, the first sample would count
        // all CPU time since the process started.
        _lastCpuTime = _self.TotalProcessorTime;
        _lastCpuSampleUtc = DateTime.UtcNow;
        _timer = new Timer(OnTick, null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    public ResourcePressure Latest
    {
        get { lock (_gate) return _latest; }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
        }
        try { _timer.Dispose(); } catch { }
        try { _self.Dispose(); } catch { }
    }

    public void Start()
    {
        lock (_gate)
        {
            if (_started || _disposed) return;
            _started = true;
        }
        // The first sample comes 15 seconds after Start. Changing SampleInterval later has no
        // effect on a timer that is already running.
        _timer.Change(TimeSpan.FromSeconds(15), SampleInterval);
    }

    /// <summary>
    /// Hot paths call this before doing optional work. True when the
    /// subsystem is under Warning or Critical pressure.
    /// </summary>
    public bool ShouldThrottle(Subsystem s) => LevelFor(s) >= PressureLevel.Warning;

    private PressureLevel LevelFor(Subsystem s)
    {
        var p = Latest;
        return s switch
        {
            Subsystem.Cpu => p.Cpu,
            Subsystem.Gpu => p.Gpu,
            Subsystem.Ram => p.Ram,
            _ => PressureLevel.Normal
        };
    }

    /// <summary>
    /// Register a hot path that knows how to shed load on its own axis.
    /// onWarning / onCritical run on the sampler thread, same as the
    /// built-in RAM sweep dispatch, so keep them cheap and non-blocking.
    /// </summary>
    public void RegisterCpuResponder(string name, Action? onWarning, Action? onCritical) =>
        Register(_cpuResponders, new ResponderRegistration(name, onWarning, onCritical, "CPU"));

    public void RegisterGpuResponder(string name, Action? onWarning, Action? onCritical) =>
        Register(_gpuResponders, new ResponderRegistration(name, onWarning, onCritical, "GPU"));

    public void UnregisterCpuResponder(string name) => Unregister(_cpuResponders, name);
    public void UnregisterGpuResponder(string name) => Unregister(_gpuResponders, name);

    /// <summary>
    /// Manually trigger a full sweep across responders and the managed
    /// spikers. Safe to call from anywhere; debounced against concurrent
    /// invocations via the _sweeping gate.
    /// </summary>
    public void ForceFullSweep() => RunFullSweep();

    private void Register(List<Responder> list, ResponderRegistration reg)
    {
        // A name that is empty or whitespace is rejected. A registration with neither callback is
        // ignored, and re-using a name replaces the earlier entry.
        if (string.IsNullOrWhiteSpace(reg.Name)) throw new ArgumentNullException(nameof(reg));
        if (reg.OnWarning is null && reg.OnCritical is null) return;
        lock (_gate)
        {
            list.RemoveAll(r => r.Name == reg.Name);
            list.Add(new Responder(reg.Name, reg.OnWarning, reg.OnCritical));
        }
    }

    private void Unregister(List<Responder> list, string name)
    {
        lock (_gate) { list.RemoveAll(r => r.Name == name); }
    }

    private void OnTick(object? _)
    {
        try
        {
            // Read without the lock. A tick that is already queued can still start after Dispose
            // and will sample a disposed Process, and the catch below absorbs that.
            if (_disposed) return;

            var p = Sample();
            lock (_gate) _latest = p;

            // Periodic full sweep: catch slow drift even when nothing has
            // tripped Warning/Critical yet. Cheap — only fires every
            // PeriodicFullSweep interval and only when not already sweeping.
            if (DateTime.UtcNow - _lastPeriodicSweepUtc >= PeriodicFullSweep)
            {
                // The time is stamped before the sweep, so a sweep skipped because another is
                // already running still counts as this period's sweep.
                _lastPeriodicSweepUtc = DateTime.UtcNow;
                RunFullSweep();
                return;
            }

            if (p.Cpu != PressureLevel.Normal) DispatchCpu(p.Cpu);
            if (p.Gpu != PressureLevel.Normal) DispatchGpu(p.Gpu);
            if (p.Ram != PressureLevel.Normal) DispatchRam(p.Ram);
        }
        catch (Exception)
        {
        }
    }

    private ResourcePressure Sample()
    {
        var now = DateTime.UtcNow;

        double cpu = 0;
        try
        {
            _self.Refresh();
            var nowCpu = _self.TotalProcessorTime;
            var dwall = now - _lastCpuSampleUtc;
            var dcpu = nowCpu - _lastCpuTime;
            if (dwall.TotalMilliseconds > 0)
            {
                // Process CPU time over wall time, divided by core count so 100 means every core
                // busy. Example: 6000 ms of CPU in a 3000 ms gap on 8 cores gives 6000/3000*100/8
                // = 25.
                var raw = (dcpu.TotalMilliseconds / dwall.TotalMilliseconds) * 100.0
                          / Math.Max(1, Environment.ProcessorCount);
                raw = Math.Clamp(raw, 0, 100);
                _cpuEma.Enqueue(raw);
                while (_cpuEma.Count > 5) _cpuEma.Dequeue();
                cpu = _cpuEma.Count == 0 ? raw : _cpuEma.Average();
            }
            // Advanced even when the wall gap was zero, so the next delta always starts from this
            // sample.
            _lastCpuTime = nowCpu;
            _lastCpuSampleUtc = now;
        }
        catch { }

        // This is cached for ProbeInterval, so with a 3 s sample interval a GPU figure can be up
        // to 5 s old.
        var gpu = GpuProbe.TrySampleUsagePercent();

        long ws = 0, managed = 0, privBytes = 0;
        try { ws = _self.WorkingSet64; } catch { }
        try { privBytes = _self.PrivateMemorySize64; } catch { }
        try { managed = GC.GetGCMemoryInfo().HeapSizeBytes; } catch { }

        var cpuLevel = Classify(cpu, CpuWarningPercent, CpuCriticalPercent);
        var gpuLevel = GpuLevel(gpu);
        // The largest of private bytes, working set and managed heap drives the level, so any one
        // of them crossing a threshold is enough.
        var ramLevel = RamLevel(Math.Max(privBytes, Math.Max(ws, managed)));

        // NaN GPU is stored as 0 for readers of Latest, while the level is worked out from the raw
        // value so it stays Normal.
        return new ResourcePressure(cpu, double.IsNaN(gpu) ? 0 : gpu, ws, managed,
            cpuLevel, gpuLevel, ramLevel, now);
    }

    private PressureLevel GpuLevel(double gpuPct)
    {
        if (double.IsNaN(gpuPct)) return PressureLevel.Normal;
        return Classify(gpuPct, GpuWarningPercent, GpuCriticalPercent);
    }

    private static PressureLevel RamLevel(long ramSignal)
    {
        var mon = MemoryPressureMonitor.Instance;
        if (ramSignal >= mon.HardThresholdBytes) return PressureLevel.Critical;
        if (ramSignal >= mon.SoftThresholdBytes) return PressureLevel.Warning;
        return PressureLevel.Normal;
    }

    private static PressureLevel Classify(double value, double warn, double critical)
    {
        if (value >= critical) return PressureLevel.Critical;
        if (value >= warn) return PressureLevel.Warning;
        return PressureLevel.Normal;
    }

    private void DispatchCpu(PressureLevel level)
    {
        // The cooldown fields are only touched on the timer thread, so they are left unlocked. A
        // dispatch within MinResponderCooldown of the last one is dropped, not deferred.
        if (DateTime.UtcNow - _lastCpuResponderUtc < MinResponderCooldown) return;
        _lastCpuResponderUtc = DateTime.UtcNow;

        List<Responder> snapshot;
        // Callbacks run on a copy taken under the lock, so a responder may register or unregister
        // from inside its own callback without a deadlock or a collection-modified error.
        lock (_gate) snapshot = new List<Responder>(_cpuResponders);
        foreach (var r in snapshot)
            Invoke(r, level, "CPU");

        // Shrink threadpool min-thread headroom under pressure so inbound
        // WS frames don't starve behind GRID/bar/chart work.
        try
        {
            ThreadPool.GetMinThreads(out var curWork, out var curIo);
            var target = TargetMinThreads(level);
            // This only ever lowers the minimum and is never restored here, so after the first
            // pressured tick the floor stays at its smallest value for the life of the process.
            if (target < curWork) ThreadPool.SetMinThreads(target, curIo);
        }
        catch { }
    }

    private void DispatchGpu(PressureLevel level)
    {
        if (DateTime.UtcNow - _lastGpuResponderUtc < MinResponderCooldown) return;
        _lastGpuResponderUtc = DateTime.UtcNow;

        List<Responder> snapshot;
        lock (_gate) snapshot = new List<Responder>(_gpuResponders);
        foreach (var r in snapshot)
            Invoke(r, level, "GPU");
    }

    private static int TargetMinThreads(PressureLevel level)
    {
        // Critical → reserve smaller slice of threads for CLR work so DOM
        // samplers and grid row-builds don't saturate the pool while WS
        // ingest is paying the cost. Warning is a softer touch.
        var divisor = level == PressureLevel.Critical ? 4 : 2;
        // The floor is 2, so a machine with few cores still keeps some minimum threads. Example:
        // 16 cores gives 8 at Warning and 4 at Critical.
        return Math.Max(2, Environment.ProcessorCount / divisor);
    }

    private void DispatchRam(PressureLevel level)
    {
        try
        {
            if (level == PressureLevel.Critical)
                MemoryPressureMonitor.Instance.ForceSweep(hard: true);
            else
                MemoryPressureMonitor.Instance.ForceSweep(hard: false);
        }
        catch (Exception) { }
    }

    private static void Invoke(Responder r, PressureLevel level, string tag)
    {
        try
        {
            if (level == PressureLevel.Critical && r.OnCritical is not null) r.OnCritical();
            else if (r.OnWarning is not null) r.OnWarning();
            // Critical registers only OnCritical: push it even at Warning
            // rather than silently dropping the responder's only callback.
            else if (r.OnCritical is not null) r.OnCritical();
        }
        catch (Exception)
        {
        }
    }

    private void RunFullSweep()
    {
        // A second caller returns at once instead of waiting, so ForceFullSweep during a running
        // sweep does nothing.
        if (Interlocked.Exchange(ref _sweeping, 1) == 1) return;
        try
        {
            // 1) RAM spikers first so caches/queues drop before responders
            //    rebuild their own state into the freed space.
            try { MemoryPressureMonitor.Instance.ForceSweep(hard: true); }
            catch { }

            // 2) Tell every registered hot path to shed what it can before
            //    the pressure loop even sees a number. Callbacks must be
            //    non-blocking.
            List<Responder> cpu, gpu;
            lock (_gate)
            {
                cpu = new List<Responder>(_cpuResponders);
                gpu = new List<Responder>(_gpuResponders);
            }
            // Sweeps use the Warning level, so a responder with both callbacks gets only OnWarning
            // here.
            foreach (var r in cpu) Invoke(r, PressureLevel.Warning, "CPU.sweep");
            foreach (var r in gpu) Invoke(r, PressureLevel.Warning, "GPU.sweep");
        }
        finally
        {
            Interlocked.Exchange(ref _sweeping, 0);
        }
    }

    // --------------------------------------------------------------
    // GPU probe — windows-only, sampled via a short-lived subprocess.
    // Returns NaN on platforms where it can't be measured; the
    // Latest.Gpu value is then left at Normal so we never fire spurious
    // Critical reads against a system that just doesn't expose counters.
    // --------------------------------------------------------------
    private static class GpuProbe
    {
        private static readonly TimeSpan ProbeInterval = TimeSpan.FromSeconds(5);
        private static DateTime _lastProbeUtc = DateTime.MinValue;
        private static double _lastValue = double.NaN;

        public static double TrySampleUsagePercent()
        {
            var now = DateTime.UtcNow;
            // A NaN result is never cached, so an unavailable probe is retried on every tick and
            // can launch a PowerShell process every sample interval.
            if (now - _lastProbeUtc < ProbeInterval && !double.IsNaN(_lastValue))
                return _lastValue;

            double value = double.NaN;

            try
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    value = ProbeWindows();
            }
            catch { }

            _lastProbeUtc = now;
            _lastValue = value;
            return value;
        }

        private static double ProbeWindows()
        {
            // GPU Engine 3D utilization via PowerShell Get-Counter.
            // One shot per ProbeInterval; kept under 1.5 s wall time via
            // a process timeout so the governor never stalls on a slow probe.
            try
            {
                var psi = new ProcessStartInfo(
                    "powershell",
                    "-NoProfile -Command \"(Get-Counter '\\GPU Engine(*engtype_3D)\\Utilization Percentage' -ErrorAction SilentlyContinue).CounterSamples | Measure-Object -Property CookedValue -Sum | Select-Object -ExpandProperty Sum\"")
                {
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using var p = Process.Start(psi);
                if (p is null) return double.NaN;
                // If the probe does not finish within 1.5 s, it and its child processes are killed
                // and the sample counts as unknown rather than blocking the timer thread.
                if (!p.WaitForExit(1500)) { try { p.Kill(true); } catch { } return double.NaN; }
                var raw = p.StandardOutput.ReadToEnd().Trim();
                if (string.IsNullOrWhiteSpace(raw)) return double.NaN;
                // Invariant culture, because the sum may come back with a decimal separator that a
                // local culture would parse differently. Values are clamped because the summed
                // engines can report more than 100.
                if (double.TryParse(raw, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var v))
                    return Math.Clamp(v, 0, 100);
            }
            catch { }
            return double.NaN;
        }
    }
}
