namespace GARVARIA.Application.Services;

/// <summary>
/// The chart tabs saved in the signed-in client's workspace, as tab id and symbol.
/// </summary>
public class ChartTabPersistenceService
{
    private readonly WorkspacePersistenceService _workspace = new();

    public async Task<List<ChartTabInfo>> GetAllTabsAsync()
    {
        var workspace = await _workspace.LoadWorkspaceAsync();
        return workspace?.Tabs.Select(t => new ChartTabInfo(t.TabId, t.SymbolName, t.Timeframe)).ToList()
               ?? new List<ChartTabInfo>();
    }
}

public sealed record ChartTabInfo(string TabId, string Symbol, int Timeframe);
