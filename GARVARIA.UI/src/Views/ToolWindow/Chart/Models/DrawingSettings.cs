/*
 * Holds the appearance and geometry settings that the selectable drawing objects read when they
 * render, hit-test and decide whether they can be edited, with one subclass per drawing kind built
 * on a shared base. Each subclass overrides Clone to build a new instance of its own concrete type
 * and copies the properties across by hand, so a caller holding only a DrawingSettingsBase still
 * gets the right type back. The selection manager relies on this: it clones a dragged drawing's
 * settings for a half-opacity ghost, and clones them again when duplicating. Every property is a
 * plain auto-property with no validation, so any range is kept only by the code that reads it.
 */
using ScottPlot;
using System;
using System.Collections.Generic;
using Color = ScottPlot.Color;
using Colors = ScottPlot.Colors;

namespace GARVARIA.UI.Views.ToolWindow.Chart.Models;

/// <summary>
/// Base class for drawing settings
/// </summary>
public abstract class DrawingSettingsBase
{
    /// <summary>
    /// Empty by default; when duplicating, the selection manager clones the settings and appends "
    /// (Copy)" to this value on the clone.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    public Color Color { get; set; } = Colors.Blue;
    /// <summary>
    /// Line width applied to the plottable; a selected, unlocked scatter-based drawing is drawn at
    /// 1.5 times this, so the default 2 becomes 3.
    /// </summary>
    public float Thickness { get; set; } = 2;
    public LinePattern LinePattern { get; set; } = LinePattern.Solid;
    /// <summary>
    /// When true, the selection manager will not start a drag, and the drawing object neither shows
    /// control points nor reports one under the cursor, so a locked drawing can still be selected
    /// but not edited.
    /// </summary>
    public bool IsLocked { get; set; } = false;
    /// <summary>
    /// False makes Render remove the drawing's plottables and return before drawing anything, and
    /// makes TrySelect skip the drawing; the manager also sets this to false on the original while
    /// a ghost stands in for it during a drag.
    /// </summary>
    public bool IsVisible { get; set; } = true;
    /// <summary>
    /// Cast to float and used as the colour's alpha when settings are applied, so 1.0 is fully
    /// opaque; the drag ghost is given 0.5 so it draws at half strength.
    /// </summary>
    public double Opacity { get; set; } = 1.0;
    public string? Text { get; set; } = null;
    public Color? TextColor { get; set; } = null;

    protected DrawingSettingsBase() { }

    /// <summary>
    /// Every override returns a new object of its own concrete type, so a copy's Opacity or Name
    /// can be changed without touching the original.
    /// </summary>
    public abstract DrawingSettingsBase Clone();
}

/// <summary>
/// Settings for line drawings
/// </summary>
public class LineDrawingSettings : DrawingSettingsBase
{
    public Coordinates StartPoint { get; set; }
    public Coordinates EndPoint { get; set; }
    public DateTime? StartTime { get; set; } = null;
    public double? StartPrice { get; set; } = null;
    public DateTime? EndTime { get; set; } = null;
    public double? EndPrice { get; set; } = null;
    public bool ShowStartMarker { get; set; } = true;
    public bool ShowEndMarker { get; set; } = true;
    public MarkerShape StartMarkerShape { get; set; } = MarkerShape.FilledCircle;
    public MarkerShape EndMarkerShape { get; set; } = MarkerShape.FilledCircle;
    public float MarkerSize { get; set; } = 8;
    public bool ExtendLeft { get; set; } = false;
    public bool ExtendRight { get; set; } = false;

    /// <summary>
    /// Each copied property is listed explicitly; a property added here or to the base is carried
    /// into a clone only if it is also added to that Clone's initializer.
    /// </summary>
    public override DrawingSettingsBase Clone()
    {
        return new LineDrawingSettings
        {
            Name = Name,
            Color = Color,
            Thickness = Thickness,
            LinePattern = LinePattern,
            IsLocked = IsLocked,
            IsVisible = IsVisible,
            Opacity = Opacity,
            Text = Text,
            TextColor = TextColor,
            StartPoint = StartPoint,
            EndPoint = EndPoint,
            ShowStartMarker = ShowStartMarker,
            ShowEndMarker = ShowEndMarker,
            StartMarkerShape = StartMarkerShape,
            EndMarkerShape = EndMarkerShape,
            MarkerSize = MarkerSize,
            ExtendLeft = ExtendLeft,
            ExtendRight = ExtendRight
        };
    }
}

/// <summary>
/// Settings for arrow drawings
/// </summary>
public class ArrowDrawingSettings : LineDrawingSettings
{
    public double ArrowHeadSize { get; set; } = 15.0;
    public double ArrowHeadAngle { get; set; } = 30.0; // Arrow head angle in degrees
    public bool FillArrowHead { get; set; } = true;

    /// <summary>
    /// This cannot reuse the base Clone, because that creates a LineDrawingSettings instead of an
    /// ArrowDrawingSettings, so the inherited properties are repeated here alongside the arrow-head
    /// ones.
    /// </summary>
    public override DrawingSettingsBase Clone()
    {
        return new ArrowDrawingSettings
        {
            Name = Name,
            Color = Color,
            Thickness = Thickness,
            LinePattern = LinePattern,
            IsLocked = IsLocked,
            IsVisible = IsVisible,
            Opacity = Opacity,
            Text = Text,
            TextColor = TextColor,
            StartPoint = StartPoint,
            EndPoint = EndPoint,
            ShowStartMarker = ShowStartMarker,
            ShowEndMarker = ShowEndMarker,
            StartMarkerShape = StartMarkerShape,
            EndMarkerShape = EndMarkerShape,
            MarkerSize = MarkerSize,
            ExtendLeft = ExtendLeft,
            ExtendRight = ExtendRight,
            ArrowHeadSize = ArrowHeadSize,
            ArrowHeadAngle = ArrowHeadAngle,
            FillArrowHead = FillArrowHead
        };
    }
}

/// <summary>
/// Settings for axis line drawings
/// </summary>
public class AxisLineDrawingSettings : DrawingSettingsBase
{
    public double Position { get; set; }
    public bool ShowLabel { get; set; } = false;
    public string? LabelText { get; set; } = null;
    public bool ExtendInfinitely { get; set; } = true;
    public DateTime? Time { get; set; } = null;
    public double? Price { get; set; } = null;

    public override DrawingSettingsBase Clone()
    {
        return new AxisLineDrawingSettings
        {
            Name = Name,
            Color = Color,
            Thickness = Thickness,
            LinePattern = LinePattern,
            IsLocked = IsLocked,
            IsVisible = IsVisible,
            Opacity = Opacity,
            Text = Text,
            TextColor = TextColor,
            Position = Position,
            ShowLabel = ShowLabel,
            LabelText = LabelText,
            ExtendInfinitely = ExtendInfinitely,
            Time = Time,
            Price = Price
        };
    }
}

/// <summary>
/// Settings for Fibonacci retracement drawings
/// </summary>
public class FibonacciDrawingSettings : LineDrawingSettings
{
    /// <summary>
    /// The default list runs from 0 to 1 in ascending order; Clone copies it into a new list, so
    /// levels edited on a clone leave the original's list unchanged.
    /// </summary>
    public List<double> Levels { get; set; } = [0, 0.236, 0.382, 0.5, 0.618, 0.786, 1.0];
    public bool ShowLevelLabels { get; set; } = true;
    public bool ShowPercentages { get; set; } = true;
    public bool ShowPrices { get; set; } = true;
    public bool ExtendLevels { get; set; } = false;
    /// <summary>
    /// Clone keeps null as null and otherwise builds a new dictionary with the same entries, so
    /// adding or removing entries on a copy does not affect the original.
    /// </summary>
    public Dictionary<double, Color>? CustomLevelColors { get; set; } = null;
    
    // Hybrid control point
    public Coordinates? MiddlePoint { get; set; } = null;
    public DateTime? MiddleTime { get; set; } = null;
    public double? MiddlePrice { get; set; } = null;

    // Fan
    public bool ShowConnectingLines { get; set; } = false;
    public bool FillChannels { get; set; } = false;

    public override DrawingSettingsBase Clone()
    {
        return new FibonacciDrawingSettings
        {
            Name = Name,
            Color = Color,
            Thickness = Thickness,
            LinePattern = LinePattern,
            IsLocked = IsLocked,
            IsVisible = IsVisible,
            Opacity = Opacity,
            Text = Text,
            TextColor = TextColor,
            StartPoint = StartPoint,
            EndPoint = EndPoint,
            ShowStartMarker = ShowStartMarker,
            ShowEndMarker = ShowEndMarker,
            StartMarkerShape = StartMarkerShape,
            EndMarkerShape = EndMarkerShape,
            MarkerSize = MarkerSize,
            ExtendLeft = ExtendLeft,
            ExtendRight = ExtendRight,
            Levels = [.. Levels],
            ShowLevelLabels = ShowLevelLabels,
            ShowPercentages = ShowPercentages,
            ShowPrices = ShowPrices,
            ExtendLevels = ExtendLevels,
            CustomLevelColors = CustomLevelColors != null ? new Dictionary<double, Color>(CustomLevelColors) : null,
            MiddlePoint = MiddlePoint,
            MiddleTime = MiddleTime,
            MiddlePrice = MiddlePrice,
            ShowConnectingLines = ShowConnectingLines,
            FillChannels = FillChannels
        };
    }
}

/// <summary>
/// Settings for ray drawings
/// </summary>
public class RayDrawingSettings : LineDrawingSettings
{
    public bool IsInfinite { get; set; } = true;

    public override DrawingSettingsBase Clone()
    {
        return new RayDrawingSettings
        {
            Name = Name,
            Color = Color,
            Thickness = Thickness,
            LinePattern = LinePattern,
            IsLocked = IsLocked,
            IsVisible = IsVisible,
            Opacity = Opacity,
            Text = Text,
            TextColor = TextColor,
            StartPoint = StartPoint,
            EndPoint = EndPoint,
            ShowStartMarker = ShowStartMarker,
            ShowEndMarker = ShowEndMarker,
            StartMarkerShape = StartMarkerShape,
            EndMarkerShape = EndMarkerShape,
            MarkerSize = MarkerSize,
            ExtendLeft = ExtendLeft,
            ExtendRight = ExtendRight,
            IsInfinite = IsInfinite
        };
    }
}

/// <summary>
/// Settings for text drawings
/// </summary>
public class TextDrawingSettings : DrawingSettingsBase
{
    public Coordinates Position { get; set; }
    /// <summary>
    /// Declared with new, so it hides the base Text: code that holds the object as
    /// DrawingSettingsBase reads and writes the base property, which starts as null, while this one
    /// starts empty, and the two values are stored separately.
    /// </summary>
    public new string Text { get; set; } = string.Empty;
    public double FontSize { get; set; } = 12;
    public bool IsBold { get; set; } = false;
    public bool IsItalic { get; set; } = false;
    public TextAlignment Alignment { get; set; } = TextAlignment.Left;
    public Color BackgroundColor { get; set; } = Colors.Transparent;
    public bool ShowBackground { get; set; } = false;

    public enum TextAlignment
    {
        Left,
        Center,
        Right
    }

    /// <summary>
    /// Inside this initializer both sides of the Text assignment bind to the hiding property, so
    /// the copy gets this class's text value.
    /// </summary>
    public override DrawingSettingsBase Clone()
    {
        return new TextDrawingSettings
        {
            Name = Name,
            Color = Color,
            Thickness = Thickness,
            LinePattern = LinePattern,
            IsLocked = IsLocked,
            IsVisible = IsVisible,
            Opacity = Opacity,
            Text = Text,
            TextColor = TextColor,
            Position = Position,
            FontSize = FontSize,
            IsBold = IsBold,
            IsItalic = IsItalic,
            Alignment = Alignment,
            BackgroundColor = BackgroundColor,
            ShowBackground = ShowBackground
        };
    }
}
