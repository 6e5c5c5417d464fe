/*
 * Turns a chart's indicator instances into snapshot DTOs holding only their settings and writes
 * them as one JSON list in the client folder named by AppDataStore.CurrentClientId. Loading
 * reverses this, in both a synchronous and an asynchronous form, and a missing file loads as an
 * empty list. System.Text.Json leaves the object-typed input and style values as JsonElement.
 * ToValues turns them back into int, double, bool, string, level lists or plain lists before the
 * instances reach the calculators.
 */
using System.Text.Json;
using GARVARIA.Domain.DTOs;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Services;

/// <summary>
/// Saves and loads the indicators of one chart of the signed-in client, keyed by the chart's
/// composite id (Clients/&lt;client&gt;/Indicators/&lt;id&gt;.json). Only the settings are kept; values
/// are calculated again after loading.
/// </summary>
public class IndicatorPersistenceService
{
    private static string FilePath(string compositeId) =>
        Path.Combine(AppDataStore.ClientFolder(AppDataStore.CurrentClientId), "Indicators", AppDataStore.SafeName(compositeId) + ".json");

    public Task SaveIndicatorsAsync(string compositeId, List<IndicatorInstance> instances) =>
        AppDataStore.WriteAsync(FilePath(compositeId), instances.Select(ToSnapshot).ToList());

    public async Task<List<IndicatorInstance>> LoadIndicatorsAsync(string compositeId) =>
        FromSnapshots(await AppDataStore.ReadAsync<List<IndicatorInstanceSnapshotDto>>(FilePath(compositeId)));

    public List<IndicatorInstance> LoadIndicators(string compositeId) =>
        FromSnapshots(AppDataStore.Read<List<IndicatorInstanceSnapshotDto>>(FilePath(compositeId)));

    public void DeleteIndicators(string compositeId)
    {
        var path = FilePath(compositeId);
        if (File.Exists(path)) File.Delete(path);
    }

    private static IndicatorInstanceSnapshotDto ToSnapshot(IndicatorInstance instance) => new()
    {
        Id = instance.Id,
        Type = instance.Type,
        DisplayName = instance.DisplayName,
        IsVisible = instance.IsVisible,
        InputValues = instance.InputValues,
        StyleValues = instance.StyleValues,
        CreatedAt = instance.CreatedAt,
        ModifiedAt = instance.ModifiedAt
    };

    private static List<IndicatorInstance> FromSnapshots(List<IndicatorInstanceSnapshotDto>? snapshots) =>
        (snapshots ?? new List<IndicatorInstanceSnapshotDto>()).Select(s => new IndicatorInstance
        {
            Id = s.Id,
            Type = s.Type,
            DisplayName = s.DisplayName,
            IsVisible = s.IsVisible,
            InputValues = ToValues(s.InputValues),
            StyleValues = ToValues(s.StyleValues),
            CreatedAt = s.CreatedAt,
            ModifiedAt = s.ModifiedAt
        }).ToList();

    /// <summary>
    /// JSON values come back as the plain values the calculators read: whole numbers as int, other
    /// numbers as double, and a list of objects as indicator levels.
    /// </summary>
    internal static Dictionary<string, object> ToValues(Dictionary<string, object>? values)
    {
        var result = new Dictionary<string, object>();
        if (values == null) return result;
        foreach (var (key, value) in values)
            result[key] = value is JsonElement element ? ToValue(element) : value;
        return result;
    }

    /// <summary>
    /// Examples: 14 becomes int 14, while 2.5 becomes a double, and so does 3000000000, which is
    /// too large for int. [{…},{…}] becomes a List&lt;IndicatorLevel&gt;, and [1,2] becomes a list
    /// of ints. An empty array passes the all-objects test, so it comes back as an empty level
    /// list. Any other kind, such as an object, goes through ToString.
    /// </summary>
    private static object ToValue(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.Number when element.TryGetInt32(out var i) => i,
        JsonValueKind.Number => element.GetDouble(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.String => element.GetString()!,
        JsonValueKind.Array when element.EnumerateArray().All(e => e.ValueKind == JsonValueKind.Object) =>
            element.Deserialize<List<IndicatorLevel>>(AppDataStore.JsonOptions)!,
        JsonValueKind.Array => element.EnumerateArray().Select(ToValue).ToList(),
        _ => element.ToString()
    };
}
