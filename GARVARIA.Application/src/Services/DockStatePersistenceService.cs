using GARVARIA.Domain.DTOs;

namespace GARVARIA.Application.Services;

/// <summary>
/// Saves and loads the dock panel layout of the signed-in client (Clients/&lt;id&gt;/dock-state.json).
/// </summary>
public class DockStatePersistenceService
{
    private string? _clientId = AppDataStore.CurrentClientId;

    public void SetClientId(string? clientId) => _clientId = AppDataStore.CurrentClientId = clientId;

    private string FilePath => Path.Combine(AppDataStore.ClientFolder(_clientId), "dock-state.json");

    public Task<DockPanelStateDto?> LoadAsync() => AppDataStore.ReadAsync<DockPanelStateDto>(FilePath);

    public Task SaveAsync(DockPanelStateDto state) => AppDataStore.WriteAsync(FilePath, state);
}
