using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Avalonia.Threading;
using GARVARIA.Application.Services;
using GARVARIA.Domain.Branding;
using GARVARIA.UI.Chart;
using GARVARIA.UI.ViewModels;

namespace GARVARIA.UI.Services;

/// <summary>
/// Sidecar JSON snapshot for StockChart indicators. Restores indicator
/// visibility and per-indicator config on chart open, falling back to the
/// indicator instances stored through IndicatorPersistenceService when no
/// snapshot exists.
///
/// Atomic temp-file save prevents partial JSON.
/// </summary>
public static class StockChartIndicatorPersistence
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private static string SnapshotDirectory => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
        Brand.AppDataFolder, "ChartIndicators");

    private static string SnapshotPathFor(string chartId) =>
        System.IO.Path.Combine(SnapshotDirectory, SanitizeFileName(chartId) + ".json");

    private static string SanitizeFileName(string s)
    {
        // Every character invalid in a file name becomes '_', so distinct chart ids such as "a/b"
        // and "a:b" can map to the same snapshot file.
        foreach (var c in System.IO.Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        return s;
    }

    /// <summary>Save snapshot + live instances for a chart.</summary>
    public static async Task SaveAsync(string chartId, StockChartView view)
    {
        // A null view or empty chart id makes this a no-op, since no snapshot path can be built.
        if (string.IsNullOrEmpty(chartId) || view == null) return;

        try
        {
            // Chart, indicator manager and pane manager state are read on the UI thread in one
            // hop; file and database writes then run after the await, off that callback.
            var (snap, instances, paneDrawings) = await Dispatcher.UIThread.InvokeAsync(() =>
            {
                var chart = view.StockChart;
                var snapshot = chart?.GetIndicatorSnapshot().ToList();
                var mgr = view.IntegrationService?.IndicatorManager;
                var liveInstances = mgr?.ActiveIndicators
                    .Select(vm => vm.Instance)
                    .Where(i => i != null)
                    .ToList();
                var drawings = view.OscillatorPaneManager?.GetAllPaneDrawings();
                return (snapshot, liveInstances, drawings);
            });

            // ── Indicator snapshot ──────────────────────────────────────
            if (snap != null)
            {
                System.IO.Directory.CreateDirectory(SnapshotDirectory);
                var path = SnapshotPathFor(chartId);
                // An empty snapshot deletes the file rather than writing "[]", so the next open
                // sees no snapshot and takes the database fallback path instead.
                if (snap.Count == 0)
                {
                    if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
                }
                else
                {
                    var json = JsonSerializer.Serialize(snap, JsonOptions);
                    var tmp = path + ".tmp";
                    await System.IO.File.WriteAllTextAsync(tmp, json);
                    // The write goes to a .tmp file and is then moved over the .json, so a crash
                    // mid-write leaves the previous snapshot whole and LoadSnapshot can promote a
                    // newer .tmp on the next open.
                    System.IO.File.Move(tmp, path, overwrite: true);
                    Console.WriteLine($"[Indicators] Saved {snap.Count} indicator snapshot(s) for chart {chartId}");
                }
            }

            // ── DB save ────────────────────────────────────────────────
            if (instances != null)
            {
                // The database save is skipped silently when the service is not registered; the
                // snapshot file is still written.
                var persistence = App.Services?.GetService(typeof(IndicatorPersistenceService))
                                           as IndicatorPersistenceService;
                if (persistence != null)
                {
                    await persistence.SaveIndicatorsAsync(chartId, instances);
                }
            }

            // ── Oscillator pane drawings persistence ───────────────────
            if (paneDrawings != null)
            {
                await OscillatorDrawingsPersistence.SaveAsync(chartId, paneDrawings);
            }
        }
        catch (Exception ex)
        {
            // Any failure is logged and swallowed, so a failed snapshot write also skips the
            // database and drawings saves that follow it.
            Console.WriteLine($"[Indicators] Save failed for {chartId}: {ex.Message}");
        }
    }

    private static List<IndicatorConfigSnapshot>? LoadSnapshot(string chartId)
    {
        var path = SnapshotPathFor(chartId);
        var tmp = path + ".tmp";

        // Orphan tmp recovery: if .tmp is newer than .json (or no .json
        // exists), a prior save wrote the tmp but the atomic move never
        // ran — typically because the app was killed mid-write. Promote
        // tmp → main instead of falling through to the DB legacy path,
        // which would re-create indicators that the user's snapshot may
        // not include (thus resurrecting deleted items).
        if (System.IO.File.Exists(tmp))
        {
            var tmpInfo = new System.IO.FileInfo(tmp);
            var mainInfo = System.IO.File.Exists(path) ? new System.IO.FileInfo(path) : null;
            // mainInfo == null → orphan tmp with no main yet.
            // tmp mtime > main mtime → tmp is the freshest save.
            if (mainInfo == null || tmpInfo.LastWriteTimeUtc > mainInfo.LastWriteTimeUtc)
            {
                try
                {
                    // The tmp must parse in full before it may replace the main snapshot.
                    JsonSerializer.Deserialize<List<IndicatorConfigSnapshot>>(System.IO.File.ReadAllText(tmp), JsonOptions);
                    System.IO.File.Move(tmp, path, overwrite: true);
                    Console.WriteLine($"[Indicators] ♻️ Recovered orphan snapshot .tmp for chart {chartId}");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[Indicators] Failed to promote orphan .tmp for {chartId}: {ex.Message}");
                }
            }
        }

        // Returns null both when no file exists and when parsing fails, so a corrupt snapshot
        // falls through to the database fallback rather than stopping the attach.
        if (!System.IO.File.Exists(path)) return null;
        try
        {
            var json = System.IO.File.ReadAllText(path);
            return JsonSerializer.Deserialize<List<IndicatorConfigSnapshot>>(json, JsonOptions);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Indicators] Snapshot load failed for {chartId}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Wire this view's chart for indicator persistence: install auto-saver and
    /// kick off the indicator load, deferred until the view is loaded.
    /// </summary>
    public static void Attach(StockChartView? view, string? chartId)
    {
        if (view == null || string.IsNullOrEmpty(chartId)) return;

        // Check if the view is already loaded
        if (view.IsLoaded)
        {
            // Fire-and-forget is acceptable because AttachCoreAsync catches and logs all of its
            // own exceptions.
            _ = AttachCoreAsync(view, chartId);
        }
        else
        {
            // Subscribe to Loaded event to defer attachment until view is ready
            EventHandler<Avalonia.Interactivity.RoutedEventArgs>? handler = null;
            handler = async (_, _) =>
            {
                // The handler unsubscribes itself first so a repeated Loaded event never restores
                // indicators or creates an auto-saver a second time.
                view.Loaded -= handler;
                await AttachCoreAsync(view, chartId);
            };
            view.Loaded += handler;
        }
    }

    private static async Task AttachCoreAsync(StockChartView view, string chartId)
    {
        try
        {
            var chart = view.StockChart;

            // ── Sidecar snapshot restore (fast path) ──────────────────
            var snapshot = LoadSnapshot(chartId);
            // A snapshot with zero entries is treated like no snapshot, matching SaveAsync, which
            // deletes the file when the list is empty.
            if (snapshot != null && snapshot.Count > 0 && chart is not null)
            {
                chart.ApplyIndicatorSnapshot(snapshot);
                Console.WriteLine($"[Indicators] Loaded {snapshot.Count} indicator(s) from snapshot for {chartId}");

                // ── Restore drawings
                var paneSnapshot = OscillatorDrawingsPersistence.Load(chartId);
                if (paneSnapshot != null && paneSnapshot.Count > 0)
                {
                    var paneMgr = view.OscillatorPaneManager;
                    if (paneMgr != null)
                    {
                        // Posted at Background priority so the drawings are applied after pending
                        // higher-priority UI work queued by ApplyIndicatorSnapshot.
                        Dispatcher.UIThread.Post(() =>
                        {
                            foreach (var pane in paneSnapshot)
                            {
                                paneMgr.ApplyPaneDrawings(pane.PaneName, pane.Drawings);
                            }
                            Console.WriteLine($"[OscillatorDrawings] Restored drawings for {paneSnapshot.Count} pane(s)");
                        }, DispatcherPriority.Background);
                    }
                }
            }
            else
            {
                // ── Legacy DB fallback — restore via the in-memory DB VM path ────
                var indicatorManager = view.IntegrationService?.IndicatorManager;
                var persistence = App.Services?.GetService(typeof(IndicatorPersistenceService))
                                           as IndicatorPersistenceService;
                var defService  = App.Services?.GetService(typeof(IndicatorService))
                                           as IndicatorService;
                if (indicatorManager != null && persistence != null && defService != null)
                {
                    var instances = await persistence.LoadIndicatorsAsync(chartId);
                    if (instances.Count > 0)
                    {
                        // ToDictionary throws if two definitions share a Type; that exception is
                        // caught below and ends the attach before the auto-saver is installed.
                        var allDefs = defService.GetAllDefinitions()
                            .ToDictionary(d => d.Type, d => d);
                        foreach (var inst in instances)
                        {
                            // Instances whose type has no definition are skipped individually so
                            // one unknown type does not block the rest; the logged count still
                            // includes skipped ones.
                            if (!allDefs.TryGetValue(inst.Type, out var def))
                            {
                                Console.WriteLine($"[Indicators] Definition for type '{inst.Type}' not found — skipping.");
                                continue;
                            }
                            indicatorManager.AddIndicator(inst, def);
                        }
                        Console.WriteLine($"[Indicators] Loaded {instances.Count} indicator(s) (legacy fallback) for chart {chartId}");
                    }
                }
            }

            // ── Auto-saver ──────────────────────────────────────────────────
            var saverService = App.Services?.GetService(typeof(IndicatorPersistenceService))
                                         as IndicatorPersistenceService;
            if (saverService != null)
            {
                // The auto-saver is created only after the restore finishes, so saves it triggers
                // cannot overwrite the snapshot with a half-restored chart. Its lifetime is left
                // to the saver itself, since no reference is kept here.
                _ = new StockChartIndicatorAutoSaver(chartId, view, saverService);
                Console.WriteLine($"[Indicators] Auto-save attached for {chartId}");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Indicators] Attach failed for {chartId}: {ex.Message}");
        }
    }
}
