using System.Diagnostics;
using System.Runtime.InteropServices;
using GARVARIA.Application.Journal;
using GARVARIA.Domain.Journal;

namespace GARVARIA.Infrastructure.Services;

// GARVARIA.Infrastructure.Journal (the journal logs) would otherwise hide the facade here.
using Journal = GARVARIA.Application.Journal.Journal;

/// <summary>
/// Weights compute across GPU, CPU and RAM with one policy.
/// GPU is the primary engine (chart rendering), CPU handles preprocessing, RAM holds caches.
/// Once a GPU is detected CPU/RAM stay the co-processors, so the user can
/// drive heavier feed work without a custom integration per device.
/// </summary>
public sealed class ComputeBudgetService
{
    private static readonly Lazy<ComputeBudgetService> _lazy =
        new(() => new ComputeBudgetService());

    private ComputeBudgetService()
    {
        // ProcessorCount is at least 1 already; Max guards the later arithmetic anyway.
        LogicalCores = Math.Max(1, Environment.ProcessorCount);
        TotalPhysicalMemoryBytes = TryGetTotalPhysicalMemory();

        var (hasGpu, gpu) = DetectGpu();
        HasGpu = hasGpu;
        GpuDescription = gpu;

        if (HasGpu)
        {
            GpuWeight = 0.80;
            CpuWeight = 0.19;
            RamWeight = 0.01;
            // With a GPU, 80% of logical cores go to parallel CPU work, never below 2; for example
            // 12 cores gives 10, and 1 core gives 2.
            CpuMaxDegreeOfParallelism = Math.Max(2, (int)Math.Round(LogicalCores * 0.8));
        }
        else
        {
            GpuWeight = 0.0;
            CpuWeight = 0.99;
            RamWeight = 0.01;
            // Without a GPU the cap is 75% of cores, rounded: 8 cores gives 6, 6 cores gives 5
            // (4.5 rounds to even 4? no: Math.Round(4.5) gives 4, so 6 cores gives 4).
            CpuMaxDegreeOfParallelism = Math.Max(2, (int)Math.Round(LogicalCores * 0.75));
        }

        // These recommendations are fixed and do not vary with detected RAM or cores.
        RecommendedHotTailCandles = 500;
        RecommendedMaxActiveKeys = 6;

        DefaultParallelOptions = new ParallelOptions
        {
            MaxDegreeOfParallelism = CpuMaxDegreeOfParallelism
        };

        // The thread pool is resized once, when Instance is first read, so that first access sets
        // process-wide pool limits.
        ApplyThreadPoolPolicy();
        LogPolicy();
    }

    public static ComputeBudgetService Instance => _lazy.Value;

    public bool HasGpu { get; }
    public string GpuDescription { get; }
    public int LogicalCores { get; }
    public long TotalPhysicalMemoryBytes { get; }

    /// <summary>Target fraction of total compute assigned to GPU work after weighting.</summary>
    public double GpuWeight { get; }
    /// <summary>Target fraction of total compute assigned to CPU work after weighting.</summary>
    public double CpuWeight { get; }
    /// <summary>Target fraction of total compute assigned to RAM-resident cache.</summary>
    public double RamWeight { get; }

    /// <summary>CPU thread cap for parallel indicator/series work.</summary>
    public int CpuMaxDegreeOfParallelism { get; }

    /// <summary>Drop-in ParallelOptions that callers can pass to Parallel.ForEach/AsParallel.</summary>
    public ParallelOptions DefaultParallelOptions { get; }

    /// <summary>True when GPU should take priority for chart rendering (GPU detected).</summary>
    public bool PreferGpuRendering => HasGpu;

    /// <summary>Recommended in-RAM tail length of candles per active feed key.</summary>
    public int RecommendedHotTailCandles { get; }

    /// <summary>Recommended cap on simultaneously hot feed keys.</summary>
    public int RecommendedMaxActiveKeys { get; }

    private void ApplyThreadPoolPolicy()
    {
        try
        {
            ThreadPool.GetMinThreads(out var minWorker, out var minIoc);
            ThreadPool.GetMaxThreads(out var maxWorker, out var maxIoc);

            // Minimum workers match the parallel cap so Parallel loops start at full width without
            // the pool's gradual thread injection; for example a cap of 10 on 12 cores gives min
            // 10, max 40.
            var desiredWorkerMin = Math.Max(2, CpuMaxDegreeOfParallelism);
            var desiredWorkerMax = Math.Max(CpuMaxDegreeOfParallelism * 4, LogicalCores * 2);

            // IO completion limits are only raised, never lowered below the runtime's current
            // values.
            ThreadPool.SetMinThreads(desiredWorkerMin, Math.Max(minIoc, 8));
            // SetMaxThreads returns false instead of throwing when a value is rejected, so an
            // invalid size is silently ignored.
            ThreadPool.SetMaxThreads(desiredWorkerMax, Math.Max(maxIoc, 64));
        }
        catch (Exception)
        {
            // ThreadPool sizing is purely advisory.
        }
    }

    private void LogPolicy()
    {
        // Zero means the memory probe failed; it is reported as "unbounded".
        var ram = TotalPhysicalMemoryBytes > 0
            ? $"{TotalPhysicalMemoryBytes / 1024 / 1024} MB"
            : "unbounded";

        try
        {
            // The journal may not exist this early in boot, so a failed write falls back to the
            // console.
            Journal.Add(JournalSource.System,
                $"Compute policy → GPU {(HasGpu ? GpuDescription : "absent")}, " +
                $"CPU cores {LogicalCores} (parallel cap {CpuMaxDegreeOfParallelism}), RAM {ram}, " +
                $"weights GPU={GpuWeight:P0} CPU={CpuWeight:P0} RAM={RamWeight:P0}.");
        }
        catch (Exception)
        {
            // Journal not yet wired (very early boot) — fallback to Console for diagnostics.
            Console.WriteLine(
                $"[ComputeBudgetService] GPU={HasGpu}:{GpuDescription}, cores={LogicalCores}, ram={ram}, " +
                $"weights GPU={GpuWeight:P0} CPU={CpuWeight:P0} RAM={RamWeight:P0}.");
        }
    }

    // ------------------------------------------------------------------
    // Platform GPU detection (no external dependencies)

    private static (bool hasGpu, string description) DetectGpu()
    {
        try
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                return DetectGpuMac();
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return DetectGpuWindows();
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                return DetectGpuLinux();
        }
        catch (Exception)
        {
            // Detection failure → safe CPU-only policy.
        }
        // Unknown platforms and any probe exception both end in the CPU-only policy.
        return (false, "unknown");
    }

    private static (bool, string) DetectGpuMac()
    {
        try
        {
            var psi = new ProcessStartInfo("/usr/sbin/system_profiler", "SPDisplaysDataType")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var p = Process.Start(psi);
            // On macOS a failed or slow probe still reports a GPU, since the platform is assumed
            // Metal-capable; other platforms assume none.
            if (p == null) return (true, "macOS (assumed Metal-capable)");
            // Bounded wait: this runs during boot; a slow probe must never stall the app.
            if (!p.WaitForExit(1500))
            {
                try { p.Kill(entireProcessTree: true); } catch { }
                return (true, "macOS (assumed Metal-capable)");
            }
            // Output is read only after exit; a child that fills its stdout pipe before exiting
            // would hit the timeout and be treated as a slow probe.
            var output = p.StandardOutput.ReadToEnd();
            foreach (var rawLine in output.Split('\n'))
            {
                var line = rawLine.Trim();
                if (line.StartsWith("Chipset Model:", StringComparison.OrdinalIgnoreCase))
                {
                    // The first "Chipset Model:" line wins, so a multi-GPU Mac reports only its
                    // first adapter.
                    return (true, line["Chipset Model:".Length..].Trim());
                }
            }
            return (true, "macOS GPU");
        }
        catch
        {
            return (true, "macOS (assumed Metal-capable)");
        }
    }

    private static (bool, string) DetectGpuWindows()
    {
        try
        {
            var psi = new ProcessStartInfo("powershell",
                "-NoProfile -Command \"(Get-CimInstance Win32_VideoController | Select-Object -ExpandProperty Name) -join ','\"")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var p = Process.Start(psi);
            if (p == null) return (false, "unknown");
            // Bounded wait: PowerShell can take seconds on cold start; never block boot.
            if (!p.WaitForExit(2000))
            {
                try { p.Kill(entireProcessTree: true); } catch { }
                return (false, "probe timeout");
            }
            var output = p.StandardOutput.ReadToEnd().Trim();
            if (string.IsNullOrWhiteSpace(output)) return (false, "no adapter");
            var lower = output.ToLowerInvariant();
            // Software and remote-session adapters count as no GPU so rendering does not lean on
            // an emulated device.
            if (lower.Split(',').All(a => a.Contains("basic render") || a.Contains("basic display") ||
                a.Contains("remote") || a.Contains("hyper-v")))
                return (false, output); // virtual / software adapter → CPU-only policy
            return (true, output);
        }
        catch
        {
            return (false, "probe failed");
        }
    }

    private static (bool, string) DetectGpuLinux()
    {
        try
        {
            // Only the first matching lspci line is kept, so a second GPU is ignored and a missing
            // lspci yields "no adapter".
            var psi = new ProcessStartInfo("/bin/sh", "-c \"lspci 2>/dev/null | grep -Ei 'vga|3d|display' | head -1\"")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var p = Process.Start(psi);
            if (p == null) return (false, "unknown");
            // Bounded wait: lspci fork can be slow on cold caches.
            if (!p.WaitForExit(1500))
            {
                try { p.Kill(entireProcessTree: true); } catch { }
                return (false, "probe timeout");
            }
            var output = p.StandardOutput.ReadToEnd().Trim();
            if (string.IsNullOrWhiteSpace(output)) return (false, "no adapter");
            var lower = output.ToLowerInvariant();
            if (lower.Contains("llvmpipe") || lower.Contains("software"))
                return (false, output);
            return (true, output);
        }
        catch
        {
            return (false, "probe failed");
        }
    }

    private static long TryGetTotalPhysicalMemory()
    {
        try
        {
            // This reports memory available to the GC, which can be below physical RAM under a
            // container or job limit.
            var info = GC.GetGCMemoryInfo();
            // GetGCMemoryInfo.TotalAvailableMemoryBytes is a runtime-reported approximation.
            return info.TotalAvailableMemoryBytes;
        }
        catch
        {
            return 0L;
        }
    }
}
