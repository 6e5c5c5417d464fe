/*
 * Keeps an in-memory set of "server|account" keys, loaded from a JSON file when Instance is first
 * used. HasAccepted reads the set, and MarkAccepted adds to it and rewrites the whole file; both
 * work under the same lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using GARVARIA.Domain.Branding;

namespace GARVARIA.UI.Services;

/// <summary>
/// Remembers, per server and account, that the Risk Disclosure was accepted, so it is shown once.
/// Kept in %AppData%/&lt;AppDataFolder&gt;/risk-disclosure-accepted.json.
/// </summary>
public sealed class RiskDisclosureAcceptanceService
{
    private static readonly Lazy<RiskDisclosureAcceptanceService> LazyInstance = new(() => new RiskDisclosureAcceptanceService());
    private readonly object _gate = new();
    /// <summary>
    /// Keys are built by Key, so a server name in different casing still matches, while the account
    /// text must match exactly after trimming.
    /// </summary>
    private readonly HashSet<string> _accepted;
    private readonly string _filePath;

    private RiskDisclosureAcceptanceService()
    {
        _filePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
            Brand.AppDataFolder,
            "risk-disclosure-accepted.json");
        _accepted = Load(_filePath);
    }

    public static RiskDisclosureAcceptanceService Instance => LazyInstance.Value;

    public bool HasAccepted(string server, string accountId)
    {
        lock (_gate)
            return _accepted.Contains(Key(server, accountId));
    }

    public void MarkAccepted(string server, string accountId)
    {
        lock (_gate)
        {
            // A key that is already present returns without touching the file.
            if (!_accepted.Add(Key(server, accountId)))
                return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
                // The whole set is written each time. Write failures are swallowed, so the
                // acceptance is then kept only for the current run.
                File.WriteAllText(_filePath, JsonSerializer.Serialize(_accepted));
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// The server is trimmed and lower-cased and the account is only trimmed: (" Demo-1 ", "42 ")
    /// gives "demo-1|42".
    /// </summary>
    private static string Key(string server, string accountId) => server.Trim().ToLowerInvariant() + "|" + accountId.Trim();

    private static HashSet<string> Load(string path)
    {
        try
        {
            // A missing, unreadable or malformed file, or JSON null, starts the service with an
            // empty set.
            if (File.Exists(path))
                return JsonSerializer.Deserialize<HashSet<string>>(File.ReadAllText(path)) ?? new HashSet<string>();
        }
        catch (Exception)
        {
        }
        return new HashSet<string>();
    }
}
