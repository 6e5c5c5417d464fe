using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using GARVARIA.Domain.Branding;

namespace GARVARIA.Infrastructure.Services;

/// <summary>
/// Optimizes application startup by pre-warming the icon cache from the toolbar configuration.
/// This service runs startup optimization tasks to reduce UI rendering delays on first launch.
/// </summary>
public static class StartupOptimizer
{
    /// <summary>
    /// Initiates fire-and-forget startup optimization tasks.
    /// This method returns immediately and runs optimization in the background.
    /// </summary>
    public static void InitializeAsync()
    {
        // Fire and forget - runs in background, never blocks UI, never awaited
        Task.Run(async () =>
        {
            try
            {
                // Extract icon names from toolbar config
                var iconNames = await LoadIconNamesFromConfig();

                // Pre-warm icon cache
                await SvgIconProvider.PrewarmCache(iconNames);
            }
            catch (Exception)
            {
                // Optimization is optional - never block application startup
            }
        });
    }

    /// <summary>
    /// Loads all unique icon names from toolbar configuration file.
    /// </summary>
    /// <returns>List of unique icon names from config</returns>
    private static async Task<List<string>> LoadIconNamesFromConfig()
    {
        // Names are compared case-insensitively, so "Chart" and "chart" are prewarmed only once.
        var iconNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            var configPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), Brand.AppDataFolder, "Config", "toolbar-config.json");

            if (!File.Exists(configPath))
            {
                // A missing config is normal on first run and yields an empty list rather than an
                // error.
                return iconNames.ToList();
            }

            var jsonContent = await File.ReadAllTextAsync(configPath);
            using var config = JsonDocument.Parse(jsonContent);

            // Recursively extract all "icon" properties from nested structures
            ExtractIconNames(config.RootElement, iconNames);
        }
        catch (Exception)
        {
            // Config read failed - return what was collected, app can still start
        }

        return iconNames.ToList();
    }

    /// <summary>
    /// Recursively traverses JSON structure to extract all "icon" property values.
    /// </summary>
    /// <param name="element">JSON element to traverse</param>
    /// <param name="iconNames">Collection to add icon names to</param>
    private static void ExtractIconNames(JsonElement element, HashSet<string> iconNames)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            // Check if this object has an "icon" property
            if (element.TryGetProperty("icon", out var iconProperty) && iconProperty.ValueKind == JsonValueKind.String)
            {
                var iconName = iconProperty.GetString();
                if (!string.IsNullOrWhiteSpace(iconName))
                {
                    iconNames.Add(iconName);
                }
            }

            // Recursively process all properties
            foreach (var property in element.EnumerateObject())
            {
                ExtractIconNames(property.Value, iconNames);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
        {
            // Recursively process array items
            foreach (var item in element.EnumerateArray())
            {
                ExtractIconNames(item, iconNames);
            }
        }
    }
}
