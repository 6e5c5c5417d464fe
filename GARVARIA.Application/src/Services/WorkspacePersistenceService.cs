using GARVARIA.Domain.DTOs;

namespace GARVARIA.Application.Services;

/// <summary>
/// Saves and loads the chart tabs, MDI and detached windows of the signed-in client
/// (Clients/&lt;id&gt;/workspace.json).
/// </summary>
public class WorkspacePersistenceService
{
    private string? _clientId = AppDataStore.CurrentClientId;

    public void SetClientId(string? clientId) => _clientId = AppDataStore.CurrentClientId = clientId;

    private string FilePath => Path.Combine(AppDataStore.ClientFolder(_clientId), "workspace.json");

    /// <summary>
    /// Null when nothing was saved yet.
    /// </summary>
    public Task<WorkspaceStateDto?> LoadWorkspaceAsync() => AppDataStore.ReadAsync<WorkspaceStateDto>(FilePath);

    public Task SaveWorkspaceAsync(WorkspaceStateDto workspace)
    {
        workspace.LastSaved = DateTime.UtcNow;
        return AppDataStore.WriteAsync(FilePath, workspace);
    }
}
