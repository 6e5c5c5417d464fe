/*
 * Converts chart drawing objects to and from the serialisable DTO used for persistence. ToDto
 * copies the shared base properties first, then a type switch adds the fields each supported
 * drawing needs. FromDto picks a constructor from the ObjectType string and fills any missing
 * coordinate with zero, then copies the shared properties back onto the new object. Both
 * directions log and return null for a type they don't handle, so callers must skip null results.
 */
using Avalonia;
using GARVARIA.UI.Chart.Drawing;

namespace GARVARIA.UI.Services;

/// <summary>
/// Extension-style mapper between <see cref="DrawingObject"/> instances
/// and the serialisable <see cref="StockChartDrawingDto"/>.
/// </summary>
public static class StockChartDrawingMapper
{
    // =========================================================================
    // DrawingObject → Dto
    // =========================================================================

    /// <summary>Convert a DrawingObject to its persistable DTO form.</summary>
    public static StockChartDrawingDto? ToDto(DrawingObject d)
    {
        // Common fields are populated first; type-specific block below adds the rest.
        var dto = new StockChartDrawingDto
        {
            ObjectType           = d.ObjectType,
            Key                  = d.Key,
            Description          = d.Description,
            Name                 = d.Name,
            LineColorHex         = StockChartDrawingDto.ColorToHex(d.LineColor),
            LineWeight           = d.LineWeight,
            LineStyle            = d.LineStyle,
            IsVisible            = d.IsVisible,
            IsLocked             = d.IsLocked,
            ZOrder               = d.ZOrder,
            DrawAsBackground     = d.DrawAsBackground,
            DisableSelection     = d.DisableSelection,
            ShowOnAllTimeframes  = d.ShowOnAllTimeframes,
            VisibleTimeframes    = d.VisibleTimeframes.ToList(),
            AnchorTimesMs        = d.AnchorTimesMs,
        };

        // Cases are tested top to bottom and the first matching type wins, so a new subtype must
        // be placed before any case for a type it derives from.
        switch (d)
        {
            // Trend lines are the only drawing whose left and right extension flags are saved.
            case TrendLine tl:
                dto.StartIndex  = tl.StartIndex;
                dto.StartPrice  = tl.StartPrice;
                dto.EndIndex    = tl.EndIndex;
                dto.EndPrice    = tl.EndPrice;
                dto.ExtendRight = tl.ExtendRight;
                dto.ExtendLeft  = tl.ExtendLeft;
                break;

            case RayLine rl:
                dto.StartIndex = rl.StartIndex;
                dto.StartPrice = rl.StartPrice;
                dto.EndIndex   = rl.EndIndex;
                dto.EndPrice   = rl.EndPrice;
                break;

            // A horizontal line needs only its price, and a vertical line or marker line only its
            // bar index; the other DTO coordinate fields stay unset.
            case HorizontalLine hl:
                dto.Price = hl.Price;
                break;

            case VerticalLine vl:
                dto.BarIndex = vl.BarIndex;
                break;

            case ChartMarkerLine ml:
                dto.BarIndex = ml.BarIndex;
                break;

            case RectangleDrawing rd:
                dto.StartIndex = rd.StartIndex;
                dto.StartPrice = rd.StartPrice;
                dto.EndIndex   = rd.EndIndex;
                dto.EndPrice   = rd.EndPrice;
                break;

            case EllipseDrawing ed:
                dto.StartIndex = ed.StartIndex;
                dto.StartPrice = ed.StartPrice;
                dto.EndIndex   = ed.EndIndex;
                dto.EndPrice   = ed.EndPrice;
                break;

            // The level set is stored together with the label and price display flags, so a
            // customised retracement reloads with its own levels.
            case FibonacciRetracements fib:
                dto.StartIndex   = fib.StartIndex;
                dto.StartPrice   = fib.StartPrice;
                dto.EndIndex     = fib.EndIndex;
                dto.EndPrice     = fib.EndPrice;
                dto.Levels       = fib.Levels;
                dto.ShowLabels   = fib.ShowLabels;
                dto.ShowPrices   = fib.ShowPrices;
                break;

            case TextLabel label:
                dto.BarIndex = label.BarIndex;
                dto.Price    = label.Price;
                dto.Text     = label.Text;
                break;

            // X is rounded to the nearest whole bar index, so sub-bar precision is lost on save.
            // For example, 12.6 becomes 13, and 12.5 becomes 12 because Math.Round rounds halves
            // to even by default.
            case FreeHandDrawing fh:
                dto.Points = fh.DataPoints
                    .Select(p => new StockChartDrawingPointDto
                    {
                        Index = (int)Math.Round(p.X),
                        Price = p.Y,
                    })
                    .ToList();
                break;

            // The alert id is saved so that FromDto can link the line to its alert again.
            case AlertLine al:
                dto.Price    = al.Price;
                dto.AlertId  = al.AlertId;
                break;

            default:
                // Log and skip — unknown types are dropped on save.
                Console.WriteLine($"[DrawingMapper] ToDto: unsupported type {d.GetType().Name} — skipped.");
                // Returning null lets the caller drop this drawing instead of saving an entry that
                // cannot be loaded.
                return null;
        }

        return dto;
    }

    // =========================================================================
    // Dto → DrawingObject
    // =========================================================================

    /// <summary>Reconstruct a DrawingObject from its persisted DTO.</summary>
    public static DrawingObject? FromDto(StockChartDrawingDto dto)
    {
        // Any coordinate missing from the DTO becomes zero, so a damaged entry loads at bar 0 and
        // price 0 instead of failing. A TextLabel with empty text, or a FreeHandDrawing with fewer
        // than two points, matches no guarded arm, falls through to null, and is reported as
        // unsupported below.
        DrawingObject? obj = dto.ObjectType switch
        {
            "TrendLine" => new TrendLine(
                dto.StartIndex ?? 0, dto.StartPrice ?? 0,
                dto.EndIndex   ?? 0, dto.EndPrice   ?? 0)
            {
                ExtendRight = dto.ExtendRight ?? false,
                ExtendLeft  = dto.ExtendLeft  ?? false,
            },

            "Ray" => new RayLine(
                dto.StartIndex ?? 0, dto.StartPrice ?? 0,
                dto.EndIndex   ?? 0, dto.EndPrice   ?? 0),

            "HorizontalLine" => new HorizontalLine(dto.Price ?? 0),

            "VerticalLine" => new VerticalLine(dto.BarIndex ?? 0),

            "ChartMarkerLine" => new ChartMarkerLine(dto.BarIndex ?? 0),

            "Rectangle" => new RectangleDrawing(
                dto.StartIndex ?? 0, dto.StartPrice ?? 0,
                dto.EndIndex   ?? 0, dto.EndPrice   ?? 0),

            "Ellipse" => new EllipseDrawing(
                dto.StartIndex ?? 0, dto.StartPrice ?? 0,
                dto.EndIndex   ?? 0, dto.EndPrice   ?? 0),

            "FibonacciRetracements" => new FibonacciRetracements(
                dto.StartIndex ?? 0, dto.StartPrice ?? 0,
                dto.EndIndex   ?? 0, dto.EndPrice   ?? 0)
            {
                Levels     = dto.Levels     ?? FibonacciRetracements.DefaultLevels,
                ShowLabels = dto.ShowLabels ?? true,
                ShowPrices = dto.ShowPrices ?? true,
            },

            "TextLabel" when !string.IsNullOrEmpty(dto.Text) => new TextLabel(
                dto.BarIndex ?? 0, dto.Price ?? 0, dto.Text),

            "FreeHandDrawing" when dto.Points is { Count: > 1 } =>
                new FreeHandDrawing(
                    dto.Points.Select(p => new Point(p.Index, p.Price))),

            "AlertLine" => new AlertLine(dto.Price ?? 0, dto.AlertId ?? 0),

            _ => null,
        };

        // A null here covers both unknown type strings and the guarded arms whose conditions
        // failed.
        if (obj is null)
        {
            Console.WriteLine($"[DrawingMapper] FromDto: unsupported type '{dto.ObjectType}' — skipped.");
            return null;
        }

        // ---- Restore shared base properties ------------------------------------
        if (!string.IsNullOrEmpty(dto.Key))
            obj.Key = dto.Key;

        // Description is written on save and restored here.
        obj.Description         = dto.Description ?? obj.Description;
        // Name is copied even when it is null, whereas Description keeps the constructor's value
        // when the saved one is null.
        obj.Name                = dto.Name;
        // The hex string is converted back with the same DTO helper that wrote it in ToDto.
        obj.LineColor           = StockChartDrawingDto.HexToColor(dto.LineColorHex);
        obj.LineWeight          = dto.LineWeight;
        obj.LineStyle           = dto.LineStyle;
        obj.IsVisible           = dto.IsVisible;
        obj.IsLocked            = dto.IsLocked;
        obj.ZOrder              = dto.ZOrder;
        obj.DrawAsBackground    = dto.DrawAsBackground;
        obj.DisableSelection    = dto.DisableSelection;
        obj.ShowOnAllTimeframes = dto.ShowOnAllTimeframes;
        // A null anchor list is replaced with an empty array, so later code never sees null here.
        obj.AnchorTimesMs       = dto.AnchorTimesMs ?? Array.Empty<long>();

        // Replace only non-empty persisted values so an empty persisted list
        // doesn't wipe the existing timeframes.
        if (dto.VisibleTimeframes is { Count: > 0 })
        {
            // The constructor's default timeframes are cleared before the saved ones are added, so
            // the result matches the saved list exactly and holds no duplicates.
            obj.VisibleTimeframes.Clear();
            foreach (var tf in dto.VisibleTimeframes)
                obj.VisibleTimeframes.Add(tf);
        }

        // The object comes back with the saved Key when one was stored, so it can be matched to
        // the same drawing it was saved from.
        return obj;
    }
}
