/*
 * Saves and restores the pixel widths of a DataGrid's columns in a JSON file named after the grid,
 * inside a GridSettings folder under the user's application data. Callers call InitializeAsync to
 * apply saved widths and CleanupAsync to write the current ones. Both share the same file path, so
 * two helpers given the same grid name read and overwrite one file.
 */
using Avalonia.Controls;
using System.Text.Json;
using GARVARIA.Domain.Branding;

namespace GARVARIA.UI.Helpers
{

/// <summary>
/// Provides persistence functionality for Avalonia DataGrid column order and widths
/// </summary>
public class DataGridPersistenceHelper
{
    private readonly DataGrid _dataGrid;
    private readonly string _gridName;
    private readonly string _settingsPath;

    public DataGridPersistenceHelper(DataGrid dataGrid, string gridName)
    {
        _dataGrid = dataGrid ?? throw new ArgumentNullException(nameof(dataGrid));
        _gridName = gridName ?? throw new ArgumentNullException(nameof(gridName));
        // SpecialFolderOption.Create creates the application data root if it is missing, and
        // CreateDirectory then adds any missing subfolders.
        _settingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
                                     Brand.AppDataFolder, "GridSettings");

        // Ensure directory exists
        Directory.CreateDirectory(_settingsPath);
    }

    /// <summary>
    /// Initializes the persistence support by loading saved state
    /// </summary>
    public async Task InitializeAsync()
    {
        // A missing, unreadable or malformed file is ignored here, so the grid keeps its default
        // widths.
        try
        {
            // Load saved column configuration
            await LoadSettingsAsync();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Cleans up persistence support and saves final state
    /// </summary>
    public async Task CleanupAsync()
    {
        try
        {
            await SaveSettingsAsync();
        }
        catch (Exception)
        {
        }
    }

    private async Task LoadSettingsAsync()
    {
        var filePath = Path.Combine(_settingsPath, $"{_gridName}.json");
        if (!File.Exists(filePath)) return;

        var json = await File.ReadAllTextAsync(filePath);
        var settings = JsonSerializer.Deserialize<DataGridSettings>(json);

        // Covers both a JSON literal null and a file with no Columns property.
        if (settings?.Columns == null) return;

        // Collect all columns
        var columns = _dataGrid.Columns.ToList();

        // Apply column widths
        foreach (var columnSetting in settings.Columns)
        {
            // Columns are matched by header text, not position. If two columns share a header,
            // only the first one gets the width, and saved entries with no matching column are
            // skipped.
            var column = columns.FirstOrDefault(c => c.Header?.ToString() == columnSetting.Header);
            // A zero width, such as a column that was never measured when saved, is not applied.
            if (column != null && columnSetting.Width > 0)
            {
                column.Width = new DataGridLength(columnSetting.Width);
            }
        }
    }

    private async Task SaveSettingsAsync()
    {
        // ActualWidth is the rendered width. A null header is stored as an empty string.
        var settings = new DataGridSettings
        {
            Columns = _dataGrid.Columns.Select(c => new ColumnSettings
            {
                Header = c.Header?.ToString() ?? string.Empty,
                Width = c.ActualWidth
            }).ToList()
        };

        var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions
        {
            WriteIndented = true
        });

        var filePath = Path.Combine(_settingsPath, $"{_gridName}.json");
        await File.WriteAllTextAsync(filePath, json);
    }

    private class DataGridSettings
    {
        public List<ColumnSettings> Columns { get; set; } = null!;
    }

    private class ColumnSettings
    {
        public string Header { get; set; } = string.Empty;
        public double Width { get; set; }
    }
}
}
