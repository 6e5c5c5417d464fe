/*
 * Keeps an in-memory map from position ticket to close reason and saves it as JSON, in one file
 * per client id. SetClientId switches to a client's file by clearing memory and reloading. Record
 * updates the map and restarts a shared 500 ms one-shot timer, so a burst of records causes one
 * write. Loading and saving share IoLock, but Record and TryGet do not take it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using GARVARIA.Domain.Branding;

namespace GARVARIA.UI.Services;

public static class CloseReasonRegistry
{
    /// <summary>
    /// Adding a 513th new ticket dequeues the earliest-queued one and removes it, which brings the
    /// count back to 512.
    /// </summary>
    private const int MaxEntries = 512;
    private static readonly ConcurrentDictionary<ulong, string> Reasons = new();
    private static readonly ConcurrentQueue<ulong> Order = new();
    private static readonly object IoLock = new();
    private static string? _clientId;
    private static Timer? _saveTimer;

    public static void SetClientId(string clientId)
    {
        lock (IoLock)
        {
            _clientId = clientId;
            // The map is cleared before loading, so a missing or unreadable file leaves the new
            // client with an empty registry.
            Reasons.Clear();
            while (Order.TryDequeue(out _)) { }

            try
            {
                var filePath = FilePath;
                if (!File.Exists(filePath))
                    return;

                var dict = JsonSerializer.Deserialize<Dictionary<ulong, string>>(File.ReadAllText(filePath));
                if (dict is null) return;
                foreach (var kvp in dict)
                {
                    if (Reasons.TryAdd(kvp.Key, kvp.Value))
                        Order.Enqueue(kvp.Key);
                }
            }
            catch { }
        }
    }

    public static void Record(ulong positionTicket, string reason)
    {
        // A ticket of 0 or a blank reason is ignored, and TryGet also treats ticket 0 as absent.
        if (positionTicket == 0 || string.IsNullOrWhiteSpace(reason))
            return;

        if (Reasons.TryAdd(positionTicket, reason))
        {
            Order.Enqueue(positionTicket);
            while (Reasons.Count > MaxEntries && Order.TryDequeue(out var oldest))
                Reasons.TryRemove(oldest, out _);
        }
        else
        {
            // An overwrite keeps the ticket's place in Order, so eviction follows the time it was
            // first recorded.
            Reasons[positionTicket] = reason;
        }

        ScheduleSave();
    }

    public static bool TryGet(ulong positionTicket, out string reason)
    {
        if (positionTicket != 0 && Reasons.TryGetValue(positionTicket, out var r))
        {
            reason = r;
            return true;
        }
        reason = string.Empty;
        return false;
    }

    private static string BaseDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), Brand.AppDataFolder);

    private static string FilePath =>
        Path.Combine(BaseDirectory, string.IsNullOrEmpty(_clientId) ? "close-reasons.json" : $"close-reasons.{_clientId}.json");

    private static void ScheduleSave()
    {
        var timer = _saveTimer;
        if (timer is null)
        {
            var newTimer = new Timer(_ => Save(), null, 500, Timeout.Infinite);
            // If another thread installed its timer first, this one is dropped and the winning
            // timer's deadline is pushed back.
            if (Interlocked.CompareExchange(ref _saveTimer, newTimer, null) is not null)
            {
                newTimer.Dispose();
                _saveTimer?.Change(500, Timeout.Infinite);
            }
        }
        else
        {
            timer.Change(500, Timeout.Infinite);
        }
    }

    private static void Save()
    {
        lock (IoLock)
        {
            try
            {
                Directory.CreateDirectory(BaseDirectory);
                var json = JsonSerializer.Serialize(new Dictionary<ulong, string>(Reasons));
                var filePath = FilePath;
                // The JSON goes to a .tmp file that is then moved over the target, so the target
                // is never left half-written.
                var tmpPath = filePath + ".tmp";
                File.WriteAllText(tmpPath, json);
                File.Move(tmpPath, filePath, overwrite: true);
            }
            catch { }
        }
    }
}
