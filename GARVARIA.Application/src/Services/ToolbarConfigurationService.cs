using System.Text.Json;
using Avalonia.Platform;
using GARVARIA.Domain.Models.Toolbar;

namespace GARVARIA.Application.Services;

/// <summary>
/// Saves and loads the configurable toolbar (Config/toolbar-config.json). With no saved file the
/// program's first-run toolbar is used (its Assets/Config/toolbar-default.json), or, where that
/// can't be read, a configuration with no rows.
/// </summary>
public class ToolbarConfigurationService
{
    private const string DefaultFileName = "toolbar-config.json";
    private const string DefaultAsset = "avares://GARVARIA.UI/Assets/Config/toolbar-default.json";

    /// <summary>
    /// True after the toolbar was edited and until it is saved.
    /// </summary>
    public bool HasUnsavedChanges { get; private set; }

    private static string FilePath(string fileName) =>
        Path.Combine(AppDataStore.Root, "Config", AppDataStore.SafeName(fileName));

    public async Task<ToolbarConfiguration> GetConfigurationAsync() =>
        await AppDataStore.ReadAsync<ToolbarConfiguration>(FilePath(DefaultFileName)) ?? CreateDefault();

    public async Task SaveConfigurationAsync(ToolbarConfiguration configuration, string fileName)
    {
        await AppDataStore.WriteAsync(FilePath(fileName), configuration);
        HasUnsavedChanges = false;
    }

    /// <summary>
    /// Drops the saved file, so the next load gives the default configuration.
    /// </summary>
    public Task ResetToDefaultAsync(string fileName)
    {
        var path = FilePath(fileName);
        if (File.Exists(path)) File.Delete(path);
        HasUnsavedChanges = false;
        return Task.CompletedTask;
    }

    public void MarkAsChanged() => HasUnsavedChanges = true;

    private static ToolbarConfiguration CreateDefault()
    {
        try
        {
            var uri = new Uri(DefaultAsset);
            if (AssetLoader.Exists(uri))
            {
                using var stream = AssetLoader.Open(uri);
                var configuration = JsonSerializer.Deserialize<ToolbarConfiguration>(stream, AppDataStore.JsonOptions);
                if (configuration != null) return configuration;
            }
        }
        catch (Exception)
        {
            // No Avalonia application is running (e.g. a plain unit test), so there are no assets.
        }

        return new ToolbarConfiguration
        {
            Version = "1.0",
            Name = "Main Toolbar",
            Description = "Primary trading platform toolbar"
        };
    }
}
