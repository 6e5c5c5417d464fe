using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using GARVARIA.Domain.Branding;

namespace GARVARIA.UI.Chart.Services;

/// <summary>
/// Keeps each symbol's chart view state and writes it to one JSON file in the application's data
/// folder, at most once per debounce interval.
/// </summary>
public sealed class ChartUserStateService
{
    /// <summary>
    /// The one instance is shared by every chart, so all symbols' states go into the same file.
    /// </summary>
    public static ChartUserStateService Instance { get; } = new();

    private const int SaveDebounceMs = 500;
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly object _lock = new();
    /// <summary>
    /// Symbol keys ignore case, so "eurusd" and "EURUSD" share one state.
    /// </summary>
    private readonly Dictionary<string, ChartUserState> _states = new(StringComparer.OrdinalIgnoreCase);
    private readonly Timer _saveTimer;
    private bool _loaded;

    private ChartUserStateService()
    {
        // The timer starts stopped. Its callback runs Flush on a thread-pool thread, not on the UI
        // thread.
        _saveTimer = new Timer(_ => Flush(), null, Timeout.Infinite, Timeout.Infinite);
    }

    /// <summary>File the states are kept in; settable so tests can point it elsewhere.</summary>
    public string FilePath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
        Brand.AppDataFolder, "ChartUserState.json");

    public ChartUserState? Get(string symbol)
    {
        if (string.IsNullOrEmpty(symbol))
            return null;
        lock (_lock)
        {
            EnsureLoaded();
            return _states.TryGetValue(symbol, out var state) ? state : null;
        }
    }

    public void SaveDebounced(string symbol, ChartUserState state)
    {
        if (string.IsNullOrEmpty(symbol) || state == null)
            return;
        lock (_lock)
        {
            EnsureLoaded();
            // A view saved without options keeps the Chart Options saved before it.
            if (state.Options == null && _states.TryGetValue(symbol, out var previous))
                state.Options = previous.Options;
            _states[symbol] = state;
        }
        // Each call restarts the one-shot timer, so a burst of saves writes the file once, 500 ms
        // after the last call.
        _saveTimer.Change(SaveDebounceMs, Timeout.Infinite);
    }

    /// <summary>Writes the pending states now.</summary>
    public void Flush()
    {
        try
        {
            string json;
            // Only the serialization holds the lock; the slow file write runs outside it.
            lock (_lock)
                json = JsonSerializer.Serialize(_states, JsonOptions);
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // The JSON goes to a side file first and then replaces the real file. A write that
            // fails part way leaves the last complete file in place.
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, json);
            File.Move(tmp, FilePath, overwrite: true);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChartUserState] Save failed: {ex.Message}");
        }
    }

    private void EnsureLoaded()
    {
        if (_loaded)
            return;
        // This is set before reading, so a read that fails is not tried again. States saved after
        // that point overwrite the file with whatever is in memory.
        _loaded = true;
        try
        {
            if (!File.Exists(FilePath))
                return;
            var saved = JsonSerializer.Deserialize<Dictionary<string, ChartUserState>>(File.ReadAllText(FilePath), JsonOptions);
            if (saved != null)
                foreach (var kv in saved)
                    _states[kv.Key] = kv.Value;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChartUserState] Load failed: {ex.Message}");
        }
    }
}
