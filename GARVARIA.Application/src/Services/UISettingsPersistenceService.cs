/*
 * Reads and writes the main window settings as JSON in a per-client folder, chosen by the client
 * id this instance holds.
 */
using GARVARIA.Domain.DTOs;

namespace GARVARIA.Application.Services;

/// <summary>
/// Saves and loads the main window settings of the signed-in client
/// (Clients/&lt;id&gt;/main-window.json).
/// </summary>
public class UISettingsPersistenceService
{
    private string? _clientId = AppDataStore.CurrentClientId;

    /// <summary>
    /// Also sets the shared current client, so services created later start with this id; a blank
    /// id uses the default folder.
    /// </summary>
    public void SetClientId(string? clientId) => _clientId = AppDataStore.CurrentClientId = clientId;

    private string FilePath => Path.Combine(AppDataStore.ClientFolder(_clientId), "main-window.json");

    public Task<MainWindowSettingsDto?> GetMainWindowSettingsAsync() => AppDataStore.ReadAsync<MainWindowSettingsDto>(FilePath);

    public Task SaveMainWindowSettingsAsync(MainWindowSettingsDto settings) => AppDataStore.WriteAsync(FilePath, settings);
}
