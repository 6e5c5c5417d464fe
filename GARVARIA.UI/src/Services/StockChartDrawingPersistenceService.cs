/*
 * Saves a chart's drawings to one JSON file per chart id and reads them back as drawing objects.
 * SaveAsync reads the drawings and candles on the UI thread, captures time anchors, maps each
 * drawing to a DTO through StockChartDrawingMapper, then writes the file. Load maps each stored
 * DTO back the same way. Both find the file through PathFor under StorageDirectory, and both log
 * failures to the console instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Threading;
using GARVARIA.Domain.Branding;
using GARVARIA.UI.Chart;
using GARVARIA.UI.Chart.Drawing;

namespace GARVARIA.UI.Services;

/// <summary>
/// Saves and loads a StockChart's drawings, one JSON file per chart id in the application's data
/// folder (written to a .tmp file and moved over the old one).
/// </summary>
public static class StockChartDrawingPersistenceService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>Folder the files go to; settable so tests can point it elsewhere.</summary>
    public static string StorageDirectory { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
        Brand.AppDataFolder, "ChartDrawings");

    private static string PathFor(string chartId)
    {
        // Characters not allowed in file names become '_', so "a/b" and "a_b" share one file.
        foreach (var c in Path.GetInvalidFileNameChars()) chartId = chartId.Replace(c, '_');
        return Path.Combine(StorageDirectory, chartId + ".json");
    }

    public static async Task SaveAsync(string chartId, StockChart chart)
    {
        if (string.IsNullOrEmpty(chartId) || chart == null)
            return;
        try
        {
            // Drawings and candles belong to the UI thread; they are read there, written here.
            var dtos = await Dispatcher.UIThread.InvokeAsync(() =>
            {
                var candles = chart.Candles;
                // Drawings the mapper returns null for are dropped from the save.
                return chart.DrawingManager.Drawings.Select(d =>
                {
                    // Without candles the anchors are not captured again.
                    if (candles != null) d.CaptureTimeAnchors(candles);
                    return StockChartDrawingMapper.ToDto(d);
                }).Where(d => d != null).ToList();
            });
            Directory.CreateDirectory(StorageDirectory);
            var path = PathFor(chartId);
            // A failed write leaves the previous file untouched, because only a finished .tmp file
            // replaces it.
            var tmp = path + ".tmp";
            await File.WriteAllTextAsync(tmp, JsonSerializer.Serialize(dtos, JsonOptions));
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Drawings] Save failed for {chartId}: {ex.Message}");
        }
    }

    public static List<DrawingObject> Load(string chartId)
    {
        var result = new List<DrawingObject>();
        if (string.IsNullOrEmpty(chartId))
            return result;
        try
        {
            var path = PathFor(chartId);
            if (!File.Exists(path))
                return result;
            var dtos = JsonSerializer.Deserialize<List<StockChartDrawingDto>>(File.ReadAllText(path), JsonOptions);
            // A file holding JSON null gives no drawings.
            foreach (var dto in dtos ?? new List<StockChartDrawingDto>())
            {
                var drawing = StockChartDrawingMapper.FromDto(dto);
                if (drawing != null)
                    result.Add(drawing);
            }
        }
        catch (Exception ex)
        {
            // An unreadable file gives an empty list. If a mapping throws, the drawings mapped
            // before it are still returned.
            Console.WriteLine($"[Drawings] Load failed for {chartId}: {ex.Message}");
        }
        return result;
    }
}
