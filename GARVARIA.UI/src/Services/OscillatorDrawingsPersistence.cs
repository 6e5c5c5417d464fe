using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using GARVARIA.Domain.Branding;
using GARVARIA.UI.Chart.Oscillators;

namespace GARVARIA.UI.Services;

/// <summary>
/// Per-chart drawings persistence on the oscillator pane(s).
/// </summary>
/// <remarks>
/// Layout:
///   %AppData%/&lt;app-data-folder&gt;/OscillatorDrawings/&lt;chart-id&gt;.json
///
/// Stored as a flat list keyed by pane name.
///
/// Writes are atomic via the .tmp + Move pattern.
/// </remarks>
public static class OscillatorDrawingsPersistence {
    private static string StorageDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
                                                           Brand.AppDataFolder, "OscillatorDrawings");

    private static string PathFor(string chartId) {
        var safe = SanitizeFileName(chartId);
        return Path.Combine(StorageDirectory, safe + ".json");
    }

    /// <summary>
    /// Every invalid file-name character becomes '_', so distinct chart ids such as "a/b" and "a:b"
    /// can map to the same file and share drawings.
    /// </summary>
    private static string SanitizeFileName(string s) {
        foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        return s;
    }

    // ── Public API ──────────────────────────────────────────────────────

    public static async Task SaveAsync(string chartId, IReadOnlyDictionary<string, IReadOnlyList<OscillatorPaneDrawing>> snapshot) {
        // A null or empty chart id has no file, so the save is skipped silently.
        if (string.IsNullOrEmpty(chartId)) return;
        try {
            var path = PathFor(chartId);
            Directory.CreateDirectory(StorageDirectory);

            // Panes with a null or empty list are dropped, so they do not appear in the file and
            // come back absent rather than empty on load.
            var entries = snapshot.Where(kv => kv.Value != null && kv.Value.Count > 0)
                                   .Select(kv => new OscillatorPaneDrawingsSnapshot {
                                       PaneName = kv.Key,
                                       Drawings = kv.Value.ToList()
                                   })
                                   .ToList();

            // If everything was cleared, drop the file entirely so the
            // drawings don't come back on next load.
            if (entries.Count == 0) {
                if (File.Exists(path)) File.Delete(path);
                return;
            }

            var payload = JsonSerializer.Serialize(entries, JsonOptions);
            var tmp = path + ".tmp";
            await File.WriteAllTextAsync(tmp, payload);
            // The payload goes to a sibling .tmp first, so an interrupted write never truncates
            // the previous file. Load recovers a .tmp left behind here.
            File.Move(tmp, path, overwrite: true);
            Console.WriteLine($"[OscillatorDrawings] Saved drawings for {entries.Count} pane(s) of chart {chartId}");
        } catch (Exception ex) {
            Console.WriteLine($"[OscillatorDrawings] Save failed for {chartId}: {ex.Message}");
        }
    }

    /// <summary>
    /// Load persisted oscillator drawings for a chart. Returns null if no
    /// file exists (normal for first load of a fresh chart). On
    /// deserialisation failure returns null and logs — we'd rather
    /// recreate an empty drawing layer than crash.
    /// </summary>
    public static List<OscillatorPaneDrawingsSnapshot> Load(string chartId) {
        if (string.IsNullOrEmpty(chartId)) return null;
        var path = PathFor(chartId);
        var tmp = path + ".tmp";

        // A leftover .tmp means a save stopped between the write and the Move. It is promoted only
        // when it parses and is newer than the main file or no main file exists; otherwise the .tmp
        // stays on disk untouched.
        if (File.Exists(tmp)) {
            var tmpInfo = new FileInfo(tmp);
            var mainInfo = File.Exists(path) ? new FileInfo(path) : null;
            if (mainInfo == null || tmpInfo.LastWriteTimeUtc > mainInfo.LastWriteTimeUtc) {
                try {
                    JsonSerializer.Deserialize<List<OscillatorPaneDrawingsSnapshot>>(File.ReadAllText(tmp), JsonOptions);
                    File.Move(tmp, path, overwrite: true);
                    Console.WriteLine($"[OscillatorDrawings] ♻️ Recovered orphan .tmp for {chartId}");
                } catch { /* best-effort */ }
            }
        }

        // With no file, null signals that nothing was saved yet, as distinct from an empty list.
        if (!File.Exists(path)) return null;

        try {
            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<List<OscillatorPaneDrawingsSnapshot>>(json, JsonOptions);
        } catch (Exception ex) {
            Console.WriteLine($"[OscillatorDrawings] Load failed for {chartId}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Only the main file is removed; a stray .tmp for this chart is left, and Load may later
    /// promote it.
    /// </summary>
    public static void Delete(string chartId) {
        if (string.IsNullOrEmpty(chartId)) return;
        var path = PathFor(chartId);
        try {
            if (File.Exists(path)) File.Delete(path);
        } catch (Exception ex) {
            Console.WriteLine($"[OscillatorDrawings] Delete failed for {chartId}: {ex.Message}");
        }
    }

    // ── Snapshot model ──────────────────────────────────────────────────

    /// <summary>
    /// JSON-friendly container for drawings on a single oscillator pane,
    /// keyed by pane name.
    /// </summary>
    public class OscillatorPaneDrawingsSnapshot {
        public string PaneName { get; set; } = string.Empty;
        public List<OscillatorPaneDrawing> Drawings { get; set; } = new();
    }

    // ── JSON options ───────────────────────────────────────────────────

    private static readonly JsonSerializerOptions JsonOptions = new() {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };
}
