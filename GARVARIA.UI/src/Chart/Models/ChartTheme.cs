/*
 * Holds the colours, font and sizes used to paint the chart, with a set of preset palettes. Each
 * preset property returns a new instance on every access, so changing a returned theme never
 * alters the preset. A preset overrides only the colours it lists; everything else comes from the
 * property initialisers, which are themselves the Dark palette.
 */
using Avalonia.Media;

namespace GARVARIA.UI.Chart.Models;

public class ChartTheme
{
    /// <summary>
    /// No overrides are applied, so Dark is exactly the initialiser values below.
    /// </summary>
    public static ChartTheme Dark => new();

    /// <summary>
    /// Bullish and bearish fills equal their outline colours. ScaleLineColor and
    /// CrosshairLabelBackground are not set, so they keep the default #333333.
    /// </summary>
    public static ChartTheme Modern => new()
    {
        BackgroundColor = Color.Parse("#131722"),
        GridColor = Color.Parse("#1E222D"),
        BullishColor = Color.Parse("#26A69A"),
        BearishColor = Color.Parse("#EF5350"),
        BullishFillColor = Color.Parse("#26A69A"),
        BearishFillColor = Color.Parse("#EF5350"),
        WickColor = Color.Parse("#787B86"),
        ScaleTextColor = Color.Parse("#B2B5BE"),
        CrosshairColor = Color.Parse("#9598A1"),
    };

    /// <summary>
    /// Every value here repeats a default, so Classic matches Dark. Bullish and bearish outlines
    /// share one colour, and only the fills differ: transparent (#AARRGGBB with alpha 00) versus
    /// white.
    /// </summary>
    public static ChartTheme Classic => new()
    {
        BackgroundColor = Color.Parse("#000000"),
        GridColor = Color.Parse("#1A1A1A"),
        BullishColor = Color.Parse("#00FF00"),
        BearishColor = Color.Parse("#00FF00"),
        BullishFillColor = Color.Parse("#00000000"),
        BearishFillColor = Color.Parse("#FFFFFF"),
        WickColor = Color.Parse("#00FF00"),
        ScaleTextColor = Color.Parse("#D9D9D9"),
        CrosshairColor = Color.Parse("#FFFFFF"),
    };

    /// <summary>
    /// Bullish bodies are transparent and bearish bodies are filled. WickColor, ScaleLineColor and
    /// CrosshairLabelBackground are not set, so they keep their defaults.
    /// </summary>
    public static ChartTheme Hollow => new()
    {
        BackgroundColor = Color.Parse("#131722"),
        GridColor = Color.Parse("#1E222D"),
        BullishColor = Color.Parse("#26A69A"),
        BearishColor = Color.Parse("#EF5350"),
        BullishFillColor = Color.Parse("#00000000"),
        BearishFillColor = Color.Parse("#EF5350"),
        ScaleTextColor = Color.Parse("#B2B5BE"),
        CrosshairColor = Color.Parse("#9598A1"),
    };

    /// <summary>
    /// Light sets all eleven colour properties, as do the three presets after it; only font and
    /// sizes come from the initialisers.
    /// </summary>
    public static ChartTheme Light => new()
    {
        BackgroundColor = Color.Parse("#FFFFFF"),
        GridColor = Color.Parse("#F0F0F0"),
        BullishColor = Color.Parse("#089981"),
        BearishColor = Color.Parse("#F23645"),
        BullishFillColor = Color.Parse("#089981"),
        BearishFillColor = Color.Parse("#F23645"),
        WickColor = Color.Parse("#787B86"),
        ScaleTextColor = Color.Parse("#131722"),
        ScaleLineColor = Color.Parse("#E0E0E0"),
        CrosshairColor = Color.Parse("#9598A1"),
        CrosshairLabelBackground = Color.Parse("#E0E0E0"),
    };

    public static ChartTheme MidnightBlue => new()
    {
        BackgroundColor = Color.Parse("#0B1430"),
        GridColor = Color.Parse("#17224A"),
        BullishColor = Color.Parse("#22D3EE"),
        BearishColor = Color.Parse("#FB7185"),
        BullishFillColor = Color.Parse("#22D3EE"),
        BearishFillColor = Color.Parse("#FB7185"),
        WickColor = Color.Parse("#94A3B8"),
        ScaleTextColor = Color.Parse("#CBD5E1"),
        ScaleLineColor = Color.Parse("#24305E"),
        CrosshairColor = Color.Parse("#A5B4FC"),
        CrosshairLabelBackground = Color.Parse("#1E293B"),
    };

    public static ChartTheme SolarizedDark => new()
    {
        BackgroundColor = Color.Parse("#002B36"),
        GridColor = Color.Parse("#073642"),
        BullishColor = Color.Parse("#859900"),
        BearishColor = Color.Parse("#DC322F"),
        BullishFillColor = Color.Parse("#859900"),
        BearishFillColor = Color.Parse("#DC322F"),
        WickColor = Color.Parse("#586E75"),
        ScaleTextColor = Color.Parse("#93A1A1"),
        ScaleLineColor = Color.Parse("#073642"),
        CrosshairColor = Color.Parse("#B58900"),
        CrosshairLabelBackground = Color.Parse("#073642"),
    };

    public static ChartTheme Arctic => new()
    {
        BackgroundColor = Color.Parse("#ECEFF4"),
        GridColor = Color.Parse("#D8DEE9"),
        BullishColor = Color.Parse("#A3BE8C"),
        BearishColor = Color.Parse("#BF616A"),
        BullishFillColor = Color.Parse("#A3BE8C"),
        BearishFillColor = Color.Parse("#BF616A"),
        WickColor = Color.Parse("#4C566A"),
        ScaleTextColor = Color.Parse("#2E3440"),
        ScaleLineColor = Color.Parse("#D8DEE9"),
        CrosshairColor = Color.Parse("#5E81AC"),
        CrosshairLabelBackground = Color.Parse("#D8DEE9"),
    };

    /// <summary>
    /// These defaults form the Dark palette and fill in any colour a preset leaves unset.
    /// Color.Parse runs each time a theme is constructed, and every preset access constructs one.
    /// </summary>
    public Color BackgroundColor { get; set; } = Color.Parse("#000000");
    public Color GridColor { get; set; } = Color.Parse("#1A1A1A");
    public Color BullishColor { get; set; } = Color.Parse("#00FF00");
    public Color BearishColor { get; set; } = Color.Parse("#00FF00");
    public Color BullishFillColor { get; set; } = Color.Parse("#00000000");
    public Color BearishFillColor { get; set; } = Color.Parse("#FFFFFF");
    public Color WickColor { get; set; } = Color.Parse("#00FF00");
    public Color ScaleTextColor { get; set; } = Color.Parse("#D9D9D9");
    public Color ScaleLineColor { get; set; } = Color.Parse("#333333");
    public Color CrosshairColor { get; set; } = Color.Parse("#FFFFFF");
    public Color CrosshairLabelBackground { get; set; } = Color.Parse("#333333");

    /// <summary>
    /// No preset overrides the font or size values, so all presets share them.
    /// </summary>
    public double FontSize { get; set; } = 11.0;
    public string FontFamily { get; set; } = "Segoe UI";
    public double CandleWidth { get; set; } = 8;
    public double CandleSpacing { get; set; } = 2;
    public double WickWidth { get; set; } = 1;
    public double YScaleWidth { get; set; } = 52;
    public double XScaleHeight { get; set; } = 20;
}
