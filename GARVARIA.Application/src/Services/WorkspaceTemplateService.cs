using GARVARIA.Domain.DTOs;
using GARVARIA.Domain.Models.Toolbar;

namespace GARVARIA.Application.Services;

/// <summary>
/// Named templates of the saved workspace (Templates/&lt;name&gt;.json): the signed-in client's chart
/// windows, dock layout and main window settings, and the toolbar. Loading a template makes its
/// parts the saved state and returns it, for the program to bring its charts up.
/// </summary>
public class WorkspaceTemplateService
{
    private static string TemplatesFolder => Path.Combine(AppDataStore.Root, "Templates");

    private static string ClientFile(string name) => Path.Combine(AppDataStore.ClientFolder(AppDataStore.CurrentClientId), name);

    private static string ToolbarFile => Path.Combine(AppDataStore.Root, "Config", "toolbar-config.json");

    public List<TemplateFileInfo> GetSavedTemplates()
    {
        if (!Directory.Exists(TemplatesFolder)) return new List<TemplateFileInfo>();
        return new DirectoryInfo(TemplatesFolder).GetFiles("*.json")
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .Select(f => new TemplateFileInfo(Path.GetFileNameWithoutExtension(f.Name), f.FullName, f.LastWriteTimeUtc, $"{f.Length / 1024.0:0.#} KB"))
            .ToList();
    }

    /// <summary>
    /// A template of the same name is replaced. The workspace given (the charts as they are now)
    /// is stored; without one, the saved workspace. Returns the file written.
    /// </summary>
    public string SaveCurrentAsTemplate(string name, WorkspaceStateDto? workspace = null)
    {
        var template = LoadCurrentSettings();
        template.Name = name;
        if (workspace != null) template.Settings.WorkspaceState = workspace;
        var path = Path.Combine(TemplatesFolder, AppDataStore.SafeName(name.Trim()) + ".json");
        AppDataStore.Write(path, template);
        return path;
    }

    /// <summary>
    /// Throws when the file is missing or holds no template.
    /// </summary>
    public WorkspaceTemplate LoadTemplateFromFile(string path)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("The template file does not exist.", path);
        var template = AppDataStore.Read<WorkspaceTemplate>(path)
                       ?? throw new InvalidDataException($"'{path}' holds no template.");
        var settings = template.Settings;
        if (settings.WorkspaceState != null) AppDataStore.Write(ClientFile("workspace.json"), settings.WorkspaceState);
        if (settings.DockPanelState != null) AppDataStore.Write(ClientFile("dock-state.json"), settings.DockPanelState);
        if (settings.MainWindowSettings != null) AppDataStore.Write(ClientFile("main-window.json"), settings.MainWindowSettings);
        if (settings.ToolbarConfiguration != null) AppDataStore.Write(ToolbarFile, settings.ToolbarConfiguration);
        return template;
    }

    /// <summary>
    /// The saved state as an unnamed template.
    /// </summary>
    public WorkspaceTemplate LoadCurrentSettings() => new()
    {
        CreatedAt = DateTime.UtcNow,
        Settings = new WorkspaceTemplateDto
        {
            WorkspaceState = AppDataStore.Read<WorkspaceStateDto>(ClientFile("workspace.json")),
            DockPanelState = AppDataStore.Read<DockPanelStateDto>(ClientFile("dock-state.json")),
            MainWindowSettings = AppDataStore.Read<MainWindowSettingsDto>(ClientFile("main-window.json")),
            ToolbarConfiguration = AppDataStore.Read<ToolbarConfiguration>(ToolbarFile)
        }
    };

    /// <summary>
    /// Only files inside the templates folder are deleted; false when there was nothing to delete.
    /// </summary>
    public bool DeleteTemplate(string path)
    {
        var full = Path.GetFullPath(path);
        if (!full.StartsWith(Path.GetFullPath(TemplatesFolder) + Path.DirectorySeparatorChar) || !File.Exists(full))
            return false;
        File.Delete(full);
        return true;
    }
}

public sealed record TemplateFileInfo(string Name, string Path, DateTime SavedAt, string FileSizeDisplay);

public class WorkspaceTemplate
{
    public string Name { get; set; } = string.Empty;
    public string Author { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public WorkspaceTemplateDto Settings { get; set; } = new();
}
