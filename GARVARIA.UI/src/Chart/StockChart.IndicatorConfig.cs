/*
 * Builds a display-ready indicator snapshot from a raw settings tuple, then layers a friendly name
 * and any saved visual settings over it. VisualColor reads only the saved main colour. Both look
 * up saved visuals by the indicator's raw name.
 */
using System.Collections.Concurrent;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using BriveTra.Infrastructure;
using GARVARIA.UI.Chart.Drawing;
using GARVARIA.UI.Chart.Models;
using GARVARIA.Domain.Models.Indicators;
using GARVARIA.Domain.Models;

namespace GARVARIA.UI.Chart;

public partial class StockChart : global::Avalonia.Controls.Control
{
    /// <summary>
    /// Later steps override earlier ones, so a saved entry's Level1 and Level2 replace the tuple's
    /// levels.
    /// </summary>
    private IndicatorConfigSnapshot BuildIndicatorConfig((string Name, int Period, double ShiftValue, double Level1, double Level2) c)
    {
        var config = new IndicatorConfigSnapshot(c.Name, c.Period, c.ShiftValue, c.Level1, c.Level2);

        // Map generic name to friendly display name
        if (IsGenericIndicatorName(c.Name) &&
            _genericIndicatorDisplayNames.TryGetValue(c.Name, out var genericFriendlyName))
        {
            // Only generic names that also have a mapping are renamed.
            config = config with { DisplayName = genericFriendlyName };
        }

        // Override with saved visual settings if available
        if (_indicatorVisuals.TryGetValue(c.Name, out var v))
        {
            // DisplayName is not set here, so a friendly name set above survives.
            config = config with
            {
                MainColorHex = v.MainColorHex,
                SignalColorHex = v.SignalColorHex,
                LineThickness = v.LineThickness,
                IsMainDashed = v.IsMainDashed,
                IsSignalDashed = v.IsSignalDashed,
                Level1 = v.Level1,
                Level2 = v.Level2,
                ScaleManual = v.ScaleManual,
                ScaleMin = v.ScaleMin,
                ScaleMax = v.ScaleMax
            };
        }
        // Without a saved entry, colours, dashes and scale keep the snapshot's own defaults.
        return config;
    }

    /// <summary>The main colour saved for an indicator (its properties dialog), or null for its default.</summary>
    private Color? VisualColor(string name) =>
        _indicatorVisuals.TryGetValue(name, out var v) && Color.TryParse(v.MainColorHex, out var color) ? color : null;
}
