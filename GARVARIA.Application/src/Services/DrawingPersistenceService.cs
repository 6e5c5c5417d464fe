using GARVARIA.Domain.DTOs;

namespace GARVARIA.Application.Services;

/// <summary>
/// Saves and loads the drawings of one chart of the signed-in client, keyed by the chart's
/// composite id (Clients/&lt;client&gt;/Drawings/&lt;id&gt;.json).
/// </summary>
public class DrawingPersistenceService
{
    private static string FilePath(string compositeId) =>
        Path.Combine(AppDataStore.ClientFolder(AppDataStore.CurrentClientId), "Drawings", AppDataStore.SafeName(compositeId) + ".json");

    public Task SaveDrawingsAsync(string compositeId, List<DrawingStateDto> drawings) =>
        AppDataStore.WriteAsync(FilePath(compositeId), drawings);

    /// <summary>
    /// An empty list when the chart has no saved drawings.
    /// </summary>
    public async Task<List<DrawingStateDto>> LoadDrawingsAsync(string compositeId) =>
        await AppDataStore.ReadAsync<List<DrawingStateDto>>(FilePath(compositeId)) ?? new List<DrawingStateDto>();
}
