using System.Collections.Generic;
using Avalonia.Media;

namespace GARVARIA.UI.Services;

/// <summary>
/// A StockChart drawing as saved: common look and state, and the anchors of whichever shape it is
/// (unused anchors stay null).
/// </summary>
public sealed class StockChartDrawingDto
{
    public string ObjectType { get; set; } = string.Empty;
    public string? Key { get; set; }
    public string? Description { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? LineColorHex { get; set; }
    public double LineWeight { get; set; } = 1.0;
    public int LineStyle { get; set; }
    public bool IsVisible { get; set; } = true;
    public bool IsLocked { get; set; }
    public int ZOrder { get; set; } = 1;
    public bool ShowOnAllTimeframes { get; set; } = true;
    public List<string>? VisibleTimeframes { get; set; }
    public bool DrawAsBackground { get; set; }
    public bool DisableSelection { get; set; }
    public long[]? AnchorTimesMs { get; set; }

    public double? Price { get; set; }
    public int? BarIndex { get; set; }
    public int? StartIndex { get; set; }
    public double? StartPrice { get; set; }
    public int? EndIndex { get; set; }
    public double? EndPrice { get; set; }
    public bool? ExtendLeft { get; set; }
    public bool? ExtendRight { get; set; }
    public string? Text { get; set; }
    public ulong? AlertId { get; set; }
    public double[]? Levels { get; set; }
    public bool? ShowLabels { get; set; }
    public bool? ShowPrices { get; set; }
    public List<StockChartDrawingPointDto>? Points { get; set; }

    public static string ColorToHex(Color c) => $"#{c.A:X2}{c.R:X2}{c.G:X2}{c.B:X2}";

    /// <summary>A missing or unreadable color comes back as the drawings' default red.</summary>
    public static Color HexToColor(string? hex) =>
        !string.IsNullOrWhiteSpace(hex) && Color.TryParse(hex, out var c) ? c : Colors.Red;
}

/// <summary>One point of a free-hand stroke: bar index and price.</summary>
public sealed class StockChartDrawingPointDto
{
    public int Index { get; set; }
    public double Price { get; set; }
}
