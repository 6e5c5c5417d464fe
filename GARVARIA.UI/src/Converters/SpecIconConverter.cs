/*
 * Draws a small icon for each SpecIconKind from plain controls rather than image assets. Convert
 * switches on the kind and calls one builder. Every builder creates a new control on each call, so
 * each cell gets its own instance, and only the brushes and the font are shared statically. A
 * value that is not a SpecIconKind, or a kind outside the five handled, gives an empty Panel.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using GARVARIA.UI.ViewModels;

namespace GARVARIA.UI.Converters;

/// <summary>
/// Maps <see cref="SpecIconKind"/> to a small, programmatically-drawn icon
/// control. All shapes are drawn with explicit brushes.
/// Returns an empty panel for any other value so the cell stays blank.
/// </summary>
public sealed class SpecIconConverter : IValueConverter
{
    public static readonly SpecIconConverter Instance = new();

    private static readonly IBrush BlueBrush = new SolidColorBrush(Color.FromRgb(0x2F, 0x6F, 0xED));
    private static readonly IBrush OrangeBrush = new SolidColorBrush(Color.FromRgb(0xD1, 0x7A, 0x0F));
    /// <summary>
    /// Comma-separated family list: the first family in the list that is installed is used, so the
    /// glyphs keep a monospaced look across platforms.
    /// </summary>
    private static readonly FontFamily MonoFont = new("Consolas,Menlo,monospace");

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not SpecIconKind kind)
            return new Panel();

        return kind switch
        {
            SpecIconKind.Enum => BuildEnumIcon(),
            SpecIconKind.Integer => BuildTextGlyph("01", BlueBrush),
            SpecIconKind.Fraction => BuildFractionGlyph(),
            SpecIconKind.Text => BuildTextGlyph("ab", OrangeBrush),
            SpecIconKind.Calendar => BuildCalendarIcon(),
            _ => new Panel()
        };
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();

    /// <summary>
    /// Three bars, each 14 wide and 2 high, with 2 of spacing between them, make an icon 14 × 10 in
    /// size: 3 × 2 + 2 × 2.
    /// </summary>
    private static Control BuildEnumIcon()
    {
        // Three thin bars stacked as a list icon.
        var panel = new StackPanel
        {
            Orientation = Orientation.Vertical,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 2
        };

        for (int i = 0; i < 3; i++)
        {
            panel.Children.Add(new Avalonia.Controls.Shapes.Rectangle
            {
                Width = 14,
                Height = 2,
                Fill = BlueBrush,
                RadiusX = 0.5,
                RadiusY = 0.5
            });
        }

        return panel;
    }

    /// <summary>
    /// Serves both the Integer ("01") and Text ("ab") kinds, which differ only in text and brush.
    /// </summary>
    private static Control BuildTextGlyph(string text, IBrush brush)
        => new TextBlock
        {
            Text = text,
            FontFamily = MonoFont,
            FontSize = 10,
            FontWeight = FontWeight.SemiBold,
            Foreground = brush,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };

    /// <summary>
    /// The fraction is a single character, so it gets size 12 instead of the 10 used for the
    /// two-character glyphs.
    /// </summary>
    private static Control BuildFractionGlyph()
    {
        return new TextBlock
        {
            Text = "½",
            FontFamily = MonoFont,
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            Foreground = BlueBrush,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
    }

    private static Control BuildCalendarIcon()
    {
        // Miniature calendar page (14 × 12): an outlined sheet at the
        // bottom, a filled header bar across its top edge and two
        // binding pegs sticking up above it.
        var host = new Grid { Width = 14, Height = 12 };
        // The sheet is 11 high and bottom-aligned in the 12-high grid, so it spans y 1 to 12 and
        // leaves a 1-unit strip on top for the pegs.
        host.Children.Add(new Avalonia.Controls.Shapes.Rectangle
        {
            Width = 14, Height = 11,
            Stroke = BlueBrush,
            StrokeThickness = 1,
            Fill = Brushes.Transparent,
            RadiusX = 1, RadiusY = 1,
            VerticalAlignment = VerticalAlignment.Bottom
        });
        // The bottom margin of 8.5 lifts this 2.5-high bar so it spans y 12 − 8.5 − 2.5 = 1 to
        // 3.5, lying over the sheet's top edge.
        host.Children.Add(new Avalonia.Controls.Shapes.Rectangle
        {
            Width = 14, Height = 2.5,
            Fill = BlueBrush,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 8.5)
        });
        // Each peg is 3 high and top-aligned, so it spans y 0 to 3 and shows 1 unit above the
        // sheet. The 2.5 side margins place the two pegs symmetrically.
        host.Children.Add(new Avalonia.Controls.Shapes.Rectangle
        {
            Width = 1.5, Height = 3,
            Fill = BlueBrush,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(2.5, 0, 0, 0)
        });
        host.Children.Add(new Avalonia.Controls.Shapes.Rectangle
        {
            Width = 1.5, Height = 3,
            Fill = BlueBrush,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 0, 2.5, 0)
        });
        return host;
    }
}
