/*
 * Samples this process's memory on a timer and asks registered responders to trim or clear their
 * caches when usage crosses byte thresholds. Each tick takes the largest of private bytes, working
 * set and GC heap size and classifies it. It may then raise PressureChanged and run a sweep at the
 * matching level, and it resets the timer period from a fresh private-bytes reading. Sweeps at
 * Hard or above also force compacting full collections and ask the native allocator on Linux or
 * macOS to release memory. The responder list is guarded by _gate, and an interlocked flag keeps
 * sweeps from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Threading;

namespace GARVARIA.Infrastructure.Services;

public sealed class MemoryPressureMonitor : IDisposable
    {
        /// <summary>
        /// RunSweep compares these values with &gt;= Hard, so their numeric order decides which
        /// levels count as aggressive.
        /// </summary>
        public enum PressureLevel { Normal = 0, Soft = 1, Hard = 2, Emergency = 3 }

        private const long BYTES_PER_MB = 1024L * 1024L;

        /// <summary>
        /// Created once, on first access to Instance, which also starts the timer.
        /// </summary>
        private static readonly Lazy<MemoryPressureMonitor> LazyInstance = new(() => new MemoryPressureMonitor());

        private readonly Process _self;
        private readonly Timer _timer;
        /// <summary>
        /// The period last given to the timer, so AdjustCadence calls Change only when the period
        /// actually differs.
        /// </summary>
        private TimeSpan _currentInterval;
        private PressureLevel _currentLevel;
        private bool _disposed;
        /// <summary>
        /// Counts consecutive Emergency sweeps. It is reset by any non-emergency sweep, or when an
        /// emergency sweep leaves private bytes below HardCapBytes.
        /// </summary>
        private int _emergencyRounds;
        /// <summary>
        /// Holds 0 or 1 and is set through Interlocked.Exchange, which is why it is an int rather
        /// than a bool.
        /// </summary>
        private int _sweeping;
        private readonly object _gate = new object();
        private readonly List<Responder> _responders = new List<Responder>();
        /// <summary>
        /// Set at construction, so the first unconditional Hard sweep comes about PeriodicFullSweep
        /// after creation, whatever the pressure.
        /// </summary>
        private DateTime _lastPeriodicSweepUtc = DateTime.UtcNow;

        #region THRESHOLDS (private bytes)

        /// <summary>
        /// Classify checks these from highest to lowest, so they are meant to ascend. Both the
        /// early-warn band and the soft band map to Soft.
        /// </summary>
        public long EarlyWarnBytes { get; set; } = 1_500L * BYTES_PER_MB;
        public long SoftBytes { get; set; } = 2_000L * BYTES_PER_MB;
        public long HardBytes { get; set; } = 2_500L * BYTES_PER_MB;
        public long HardCapBytes { get; set; } = 3_000L * BYTES_PER_MB;
        #endregion

        #region CADENCE

        /// <summary>
        /// Normal uses NormalInterval, Soft and Hard share PressureInterval, and Emergency uses
        /// EmergencyInterval.
        /// </summary>
        public TimeSpan NormalInterval { get; set; } = TimeSpan.FromSeconds(3);
        public TimeSpan PressureInterval { get; set; } = TimeSpan.FromSeconds(1);
        public TimeSpan EmergencyInterval { get; set; } = TimeSpan.FromMilliseconds(500);
        public TimeSpan PeriodicFullSweep { get; set; } = TimeSpan.FromMinutes(2);
        #endregion

        private MemoryPressureMonitor()
        {
            _self = Process.GetCurrentProcess();
            _currentInterval = NormalInterval;
            // The first tick comes after 5 seconds. Later interval changes reach the timer at the
            // next AdjustCadence call that computes a different period.
            _timer = new Timer(OnTick, null, TimeSpan.FromSeconds(5), NormalInterval);
        }

        public static MemoryPressureMonitor Instance => LazyInstance.Value;

        #region Back-compat aliases

        public long SoftThresholdBytes { get => SoftBytes; set => SoftBytes = value; }
        /// <summary>
        /// Maps to HardCapBytes, the Emergency threshold, not to HardBytes.
        /// </summary>
        public long HardThresholdBytes { get => HardCapBytes; set => HardCapBytes = value; }
        #endregion

        #region LIFECYCLE / PUBLIC STATE

        /// <summary>
        /// This is the level from the last tick that changed it; ticks that run the periodic sweep
        /// return before updating it.
        /// </summary>
        public PressureLevel CurrentLevel { get { lock (_gate) return _currentLevel; } }

        /// <summary>
        /// A tick already running is not stopped; OnTick only checks _disposed when it starts.
        /// Instance keeps returning this disposed object.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;
            try { _timer.Dispose(); } catch { }
            try { _self.Dispose(); } catch { }
        }

        #endregion

        /// <summary>
        /// Raised on the timer thread with the new level and the signal that caused it; exceptions
        /// from handlers are swallowed.
        /// </summary>
        public event Action<PressureLevel, long>? PressureChanged;

        #region Responders

        private sealed record Responder(string Name, Action? OnTrim, Action? OnClear);
        /// <summary>
        /// The name is the key, so registering an existing name replaces that entry. A blank name
        /// throws. If both callbacks are null the call returns early and leaves any existing entry
        /// in place.
        /// </summary>
        public void Register(string name, Action? onTrim, Action? onClear)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentNullException(nameof(name));
            if (onTrim is null && onClear is null)
                return;
            lock (_gate)
            {
                _responders.RemoveAll(r => r.Name == name);
                _responders.Add(new Responder(name, onTrim, onClear));
            }
        }

        public void Unregister(string name)
        {
            lock (_gate)
                _responders.RemoveAll(r => r.Name == name);
        }

        #endregion

        #region Forced sweeps

        /// <summary>
        /// Runs on the caller's thread and returns at once without sweeping if another sweep is in
        /// progress.
        /// </summary>
        public void ForceSweep(bool hard) => RunSweep(hard ? PressureLevel.Hard : PressureLevel.Soft, manual: true);

        /// <summary>
        /// Counts toward _emergencyRounds just like a timer-driven emergency sweep.
        /// </summary>
        public void ForceEmergencyPurge() => RunSweep(PressureLevel.Emergency, manual: true);

        #endregion

        #region Memory measurement

        /// <summary>
        /// Returns 0 if the read fails, which Classify reports as Normal.
        /// </summary>
        public long GetCurrentPrivateBytes()
        {
            try
            {
                _self.Refresh();
                return _self.PrivateMemorySize64;
            }
            catch
            {
                return 0;
            }
        }

        public long GetCurrentWorkingSetBytes()
        {
            try
            {
                _self.Refresh();
                return _self.WorkingSet64;
            }
            catch
            {
                return 0;
            }
        }
        #endregion

        #region Monitor tick (cadence + escalation)

        private void OnTick(object? _)
        {
            if (_disposed)
                return;

            try
            {
                // A failed read leaves its value at 0, so the maximum falls to the other readings.
                long priv = 0, ws = 0, gcHeap = 0;
                try
                {
                    _self.Refresh();
                    priv = _self.PrivateMemorySize64;
                    ws = _self.WorkingSet64;
                }
                catch { }

                try
                {
                    gcHeap = GC.GetGCMemoryInfo().HeapSizeBytes;
                }
                catch { }

                // For example, private 1,800 MB, working set 2,100 MB and heap 900 MB give a
                // signal of 2,100 MB, which is Soft.
                long signal = Math.Max(priv, Math.Max(ws, gcHeap));

                PressureLevel level = Classify(signal);

                // The periodic sweep runs before classification, even at Normal. It clears caches
                // and forces collection, and on that tick no PressureChanged is raised.
                if (DateTime.UtcNow - _lastPeriodicSweepUtc >= PeriodicFullSweep)
                {
                    _lastPeriodicSweepUtc = DateTime.UtcNow;
                    RunSweep(PressureLevel.Hard, manual: false);
                    // The period is reclassified from private bytes alone after the sweep, so it
                    // can reflect a lower level than the three-way signal did.
                    AdjustCadence(Classify(GetCurrentPrivateBytes()));
                    return;
                }

                if (level != _currentLevel)
                {
                    _currentLevel = level;
                    try { PressureChanged?.Invoke(level, signal); } catch { }
                }

                switch (level)
                {
                    case PressureLevel.Normal:
                        // No sweep is run at Normal; only the period may drop back to
                        // NormalInterval.
                        AdjustCadence(level);
                        return;

                    case PressureLevel.Soft:
                        RunSweep(PressureLevel.Soft, manual: false);
                        break;

                    case PressureLevel.Hard:
                        RunSweep(PressureLevel.Hard, manual: false);
                        break;

                    case PressureLevel.Emergency:
                        RunSweep(PressureLevel.Emergency, manual: false);
                        break;
                }

                AdjustCadence(Classify(GetCurrentPrivateBytes()));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// For example, 1,600 MB gives Soft through the early-warn band, exactly 3,000 MB gives
        /// Emergency, and 0 gives Normal.
        /// </summary>
        private PressureLevel Classify(long signal)
        {
            if (signal >= HardCapBytes) return PressureLevel.Emergency;
            if (signal >= HardBytes) return PressureLevel.Hard;
            if (signal >= SoftBytes) return PressureLevel.Soft;
            if (signal >= EarlyWarnBytes) return PressureLevel.Soft;
            return PressureLevel.Normal;
        }

        private void AdjustCadence(PressureLevel level)
        {
            var next = level switch
            {
                PressureLevel.Emergency => EmergencyInterval,
                PressureLevel.Hard => PressureInterval,
                PressureLevel.Soft => PressureInterval,
                _ => NormalInterval
            };

            if (next == _currentInterval)
                return;

            _currentInterval = next;
            try
            {
                // Passing next as both the due time and the period puts the next tick one full
                // period from now.
                _timer.Change(next, next);
            }
            catch { }
        }
        #endregion

        #region Sweep execution

        private void RunSweep(PressureLevel level, bool manual)
        {
            // If the old value was 1, a timer or forced sweep is already running, and this request
            // is dropped without waiting.
            if (Interlocked.Exchange(ref _sweeping, 1) == 1)
                return;

            try
            {
                // Refreshes the process counters; the returned value is discarded.
                GetCurrentPrivateBytes();

                List<Responder> snapshot;
                // Copying under the lock lets callbacks run outside _gate, and Register or
                // Unregister during a sweep cannot disturb the loop.
                lock (_gate) snapshot = new List<Responder>(_responders);

                bool aggressive = level >= PressureLevel.Hard;
                foreach (var r in snapshot)
                {
                    try
                    {
                        // Hard and Emergency prefer OnClear and fall back to OnTrim, while Soft
                        // prefers OnTrim and falls back to OnClear. Each responder gets at most
                        // one call here, and a throwing responder does not stop the rest.
                        if (aggressive && r.OnClear is not null)
                            r.OnClear();
                        else if (r.OnTrim is not null)
                            r.OnTrim();
                        else if (r.OnClear is not null)
                            r.OnClear();
                    }
                    catch (Exception)
                    {
                    }
                }

                if (aggressive)
                {
                    try
                    {
                        // CompactOnce makes the next blocking gen-2 collection compact the large
                        // object heap too. The second collection reclaims objects released by the
                        // finalizers that ran in between.
                        GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
                        GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: true);
                        GC.WaitForPendingFinalizers();
                        GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: true);
                    }
                    catch
                    {
                        try
                        {
                            GC.Collect();
                            GC.WaitForPendingFinalizers();
                            GC.Collect();
                        }
                        catch { }
                    }

                    // Runs after the managed collections, so native memory freed by finalizers can
                    // be handed back.
                    NativeHeap.ReleaseToOS();
                }

                long afterPrivate = GetCurrentPrivateBytes();
                // Example: the first emergency sweep sets the count to 1 and does nothing extra.
                // If a second consecutive one still ends at or above HardCapBytes, every OnClear
                // runs again, followed by another forced collection and native release.
                if (level == PressureLevel.Emergency)
                {
                    _emergencyRounds++;
                    if (afterPrivate >= HardCapBytes && _emergencyRounds >= 2)
                    {
                        foreach (var r in snapshot)
                        {
                            try { r.OnClear?.Invoke(); } catch { }
                        }

                        try
                        {
                            GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
                            GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: true);
                            GC.WaitForPendingFinalizers();
                            GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: true);
                        }
                        catch { }

                        NativeHeap.ReleaseToOS();
                    }

                    // Like the cadence check, this uses private bytes alone.
                    if (Classify(GetCurrentPrivateBytes()) != PressureLevel.Emergency)
                        _emergencyRounds = 0;
                }
                else
                {
                    _emergencyRounds = 0;
                }
            }
            finally
            {
                Interlocked.Exchange(ref _sweeping, 0);
            }
        }
        #endregion

        #region Native heap release (platform-specific)

        /// <summary>
        /// Releases native heap memory on macOS or Linux and does nothing elsewhere. Any exception,
        /// such as a missing library or entry point, is swallowed.
        /// </summary>
        private static class NativeHeap
        {
            [DllImport("libc", EntryPoint = "malloc_trim")]
            private static extern int linux_malloc_trim(nuint pad);

            [DllImport("libSystem.dylib", EntryPoint = "malloc_zone_pressure_relief")]
            private static extern nuint macos_malloc_zone_pressure_relief(nint zone, nuint goal);
            public static void ReleaseToOS()
            {
                try
                {
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                        macos_malloc_zone_pressure_relief(IntPtr.Zero, UIntPtr.Zero);
                    else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                        linux_malloc_trim(UIntPtr.Zero);
                }
                catch (Exception)
                {
                }
            }
        }
        #endregion
    }
