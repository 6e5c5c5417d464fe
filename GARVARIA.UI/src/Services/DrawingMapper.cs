/*
 * Converts chart drawing objects to and from DrawingStateDto records so drawings can be saved and
 * restored. ToDto first copies the settings every drawing shares. It then adds fields chosen by
 * the runtime type of DrawingSettings: line points and markers, an axis-line position, or
 * arrow-head values. When OHLC data is supplied, bar-index X values become times, so a saved
 * drawing can be placed again on a differently indexed series. FromDto dispatches on the Type
 * string to one Create method per kind; each prefers time-based coordinates, falls back to raw
 * X/Y, copies settings, renders onto the AvaPlot and returns the object. Colors travel as
 * #RRGGBBAA hex and patterns and shapes as names, with helpers that fall back to Blue, Solid and
 * FilledCircle on input they cannot read.
 */
using System;
using System.Collections.Generic;
using GARVARIA.UI.Views.ToolWindow.Chart.Models;
using GARVARIA.UI.Views.ToolWindow.Chart.Models.Drawings;
using GARVARIA.Domain.DTOs;
using ScottPlot;
using ScottPlot.Avalonia;

namespace GARVARIA.UI.Services
{
    /// <summary>
    /// 描画オブジェクトとDTOの変換サービス
    /// </summary>
    public static class DrawingMapper
    {
        /// <summary>
        /// SelectableDrawingObjectをDrawingStateDtoに変換（ScottPlot.Color対応）
        /// </summary>
        /// <param name="drawing">変換する描画オブジェクト</param>
        /// <param name="chartData">OHLCデータ（null可能）</param>
        public static DrawingStateDto ToDto(SelectableDrawingObject drawing, List<Domain.Models.OHLCData>? chartData = null)
        {
            // Shared settings are copied first for every drawing kind. A null Type is stored as
            // "Unknown", which no case in FromDto's switch matches, so such a record restores to
            // null. A missing TextColor stays null instead of being written as hex.
            var dto = new DrawingStateDto
            {
                Id = drawing.Id,
                Type = drawing.Type ?? "Unknown",
                Name = drawing.DrawingSettings.Name,
                Color = ColorToHex(drawing.DrawingSettings.Color),
                Thickness = drawing.DrawingSettings.Thickness,
                LinePattern = GetLinePatternName(drawing.DrawingSettings.LinePattern),
                IsLocked = drawing.DrawingSettings.IsLocked,
                IsVisible = drawing.DrawingSettings.IsVisible,
                Opacity = drawing.DrawingSettings.Opacity,
                Text = drawing.DrawingSettings.Text,
                TextColor = drawing.DrawingSettings.TextColor.HasValue
                    ? ColorToHex(drawing.DrawingSettings.TextColor.Value)
                    : null
            };

            // 描画オブジェクト固有のプロパティを設定
            if (drawing.DrawingSettings is LineDrawingSettings lineSettings)
            {
                // Time starts as null and Price as a copy of Y. A DTO saved without chart data
                // therefore still carries a usable price for the Price ?? Y reads in the Create
                // methods.
                dto.StartPoint = new CoordinateDto
                {
                    X = lineSettings.StartPoint.X,
                    Y = lineSettings.StartPoint.Y,
                    Time = null,
                    Price = lineSettings.StartPoint.Y
                };
                dto.EndPoint = new CoordinateDto
                {
                    X = lineSettings.EndPoint.X,
                    Y = lineSettings.EndPoint.Y,
                    Time = null,
                    Price = lineSettings.EndPoint.Y
                };

                // chartDataがあれば、インデックスを時刻に変換
                if (chartData != null && chartData.Count > 0)
                {
                    // A converter is built from chartData on each call. IndexToTime returns both a
                    // time and a price, and both overwrite the provisional values set just above.
                    var converter = new GARVARIA.UI.Views.ToolWindow.Chart.CoordinateConverter(chartData);
                    var (startTime, startPrice) = converter.IndexToTime(lineSettings.StartPoint);
                    var (endTime, endPrice) = converter.IndexToTime(lineSettings.EndPoint);

                    dto.StartPoint.Time = startTime;
                    dto.StartPoint.Price = startPrice;
                    dto.EndPoint.Time = endTime;
                    dto.EndPoint.Price = endPrice;
                }

                // Marker shapes are saved as their enum member names through ToString.
                // ParseMarkerShape reads them back with Enum.TryParse, so renaming a MarkerShape
                // member makes older saved shapes restore as FilledCircle.
                dto.ShowStartMarker = lineSettings.ShowStartMarker;
                dto.ShowEndMarker = lineSettings.ShowEndMarker;
                dto.StartMarkerShape = lineSettings.StartMarkerShape.ToString();
                dto.EndMarkerShape = lineSettings.EndMarkerShape.ToString();
                dto.MarkerSize = lineSettings.MarkerSize;
                dto.ExtendLeft = lineSettings.ExtendLeft;
                dto.ExtendRight = lineSettings.ExtendRight;
            }

            // This check is independent of the line branch above. The StartPoint null guard means
            // that when that branch has already filled StartPoint for the same settings object,
            // the line points are kept and Position is not written.
            if (drawing.DrawingSettings is AxisLineDrawingSettings axisSettings)
            {
                // 軸線の場合、StartPointに位置を設定
                if (dto.StartPoint == null)
                {
                    // Position is the X bar index. Y and Price are fixed at 0 because only the X
                    // position is written for an axis line, and Time stays null unless chart data
                    // converts it below.
                    dto.StartPoint = new CoordinateDto
                    {
                        X = axisSettings.Position,
                        Y = 0,
                        Price = 0
                    };

                    if (chartData != null && chartData.Count > 0)
                    {
                        var converter = new GARVARIA.UI.Views.ToolWindow.Chart.CoordinateConverter(chartData);
                        // Only the time is kept from the conversion; the returned price comes from
                        // the dummy Y of 0 and is discarded.
                        var (time, _) = converter.IndexToTime(new ScottPlot.Coordinates(axisSettings.Position, 0));
                        dto.StartPoint.Time = time;
                    }
                }
            }

            // If ArrowDrawingSettings is also a LineDrawingSettings, the line branch has already
            // written points and markers, and this branch only adds the arrow-head values.
            // Otherwise these three DTO fields stay unset.
            if (drawing.DrawingSettings is ArrowDrawingSettings arrowSettings)
            {
                dto.ArrowHeadSize = arrowSettings.ArrowHeadSize;
                dto.ArrowHeadAngle = arrowSettings.ArrowHeadAngle;
                dto.FillArrowHead = arrowSettings.FillArrowHead;
            }

            return dto;
        }

        /// <summary>
        /// DrawingStateDtoからSelectableDrawingObjectに変換（ScottPlot.Color対応）
        /// </summary>
        /// <param name="dto">変換するDTO</param>
        /// <param name="avaPlot">描画対象のAvaPlot</param>
        /// <param name="chartData">OHLCデータ（時刻→インデックス変換用、null可能）</param>
        public static SelectableDrawingObject? FromDto(DrawingStateDto dto, AvaPlot avaPlot, List<Domain.Models.OHLCData>? chartData = null)
        {
            // Any exception thrown while converting coordinates, parsing values or rendering is
            // swallowed, and the method returns null. Callers must therefore treat null as a
            // drawing that could not be restored.
            try
            {
                // Matching is exact and case-sensitive. "Arrow" and "ArrowedLine" both build an
                // ArrowedLineDrawing, and any other Type, including "Unknown", yields null.
                SelectableDrawingObject? drawing = dto.Type switch
                {
                    "TrendLine" => CreateTrendLine(dto, avaPlot, chartData),
                    "HorizontalLine" => CreateHorizontalLine(dto, avaPlot, chartData),
                    "VerticalLine" => CreateVerticalLine(dto, avaPlot, chartData),
                    "Arrow" => CreateArrowedLine(dto, avaPlot, chartData),
                    "ArrowedLine" => CreateArrowedLine(dto, avaPlot, chartData),
                    "Ray" => CreateRay(dto, avaPlot, chartData),
                    "ChartMarker" => CreateChartMarker(dto, avaPlot, chartData),
                    _ => null
                };

                // IDを設定
                if (drawing != null)
                {
                    // The Id is set after construction so the restored object keeps the identity
                    // stored in the DTO, replacing any Id the new object started with.
                    drawing.Id = dto.Id;
                }

                return drawing;
            }
            catch (Exception)
            {
                return null;
            }
        }

        #region 描画オブジェクト作成メソッド

        /// <summary>
        /// Both points are required; a DTO that is missing either one produces no trend line.
        /// </summary>
        private static TrendLineDrawing? CreateTrendLine(DrawingStateDto dto, AvaPlot avaPlot, List<Domain.Models.OHLCData>? chartData = null)
        {
            if (dto.StartPoint == null || dto.EndPoint == null)
                return null;

            // 時刻データがあり、chartDataがあれば時刻をインデックスに変換
            ScottPlot.Coordinates startCoord, endCoord;
            // The time path needs times on both points as well as non-empty chart data. If only
            // one point has a time, both points fall back to raw X/Y so the two ends stay in the
            // same coordinate system. Price ?? Y means that a point with Price null and Y 101.5
            // converts at price 101.5.
            if (dto.StartPoint.Time.HasValue && dto.EndPoint.Time.HasValue && chartData != null && chartData.Count > 0)
            {
                var converter = new GARVARIA.UI.Views.ToolWindow.Chart.CoordinateConverter(chartData);
                startCoord = converter.TimeToIndex(dto.StartPoint.Time.Value, dto.StartPoint.Price ?? dto.StartPoint.Y);
                endCoord = converter.TimeToIndex(dto.EndPoint.Time.Value, dto.EndPoint.Price ?? dto.EndPoint.Y);
            }
            else
            {
                // フォールバック：Xインデックスを直接使用
                startCoord = new ScottPlot.Coordinates(dto.StartPoint.X, dto.StartPoint.Y);
                endCoord = new ScottPlot.Coordinates(dto.EndPoint.X, dto.EndPoint.Y);
            }

            // The nested initializer without new assigns properties on the settings object the
            // constructor already created, rather than replacing it. Any settings-specific state
            // set by the constructor is therefore kept.
            var drawing = new TrendLineDrawing(startCoord, endCoord)
            {
                DrawingSettings =
                {
                    Name = dto.Name,
                    Color = HexToColor(dto.Color),
                    Thickness = dto.Thickness,
                    LinePattern = ParseLinePattern(dto.LinePattern),
                    IsLocked = dto.IsLocked,
                    IsVisible = dto.IsVisible,
                    Opacity = dto.Opacity,
                    Text = dto.Text,
                    TextColor = dto.TextColor != null ? HexToColor(dto.TextColor) : null
                }
            };

            // Times and prices are stored on the settings exactly as they appear in the DTO, so
            // they can be null when the fallback path supplied the coordinates.
            if (drawing.DrawingSettings is LineDrawingSettings lineSettings)
            {
                lineSettings.ShowStartMarker = dto.ShowStartMarker;
                lineSettings.ShowEndMarker = dto.ShowEndMarker;
                lineSettings.StartMarkerShape = ParseMarkerShape(dto.StartMarkerShape);
                lineSettings.EndMarkerShape = ParseMarkerShape(dto.EndMarkerShape);
                lineSettings.MarkerSize = dto.MarkerSize;
                lineSettings.ExtendLeft = dto.ExtendLeft;
                lineSettings.ExtendRight = dto.ExtendRight;

                // 時刻データを保存
                lineSettings.StartTime = dto.StartPoint?.Time;
                lineSettings.StartPrice = dto.StartPoint?.Price;
                lineSettings.EndTime = dto.EndPoint?.Time;
                lineSettings.EndPrice = dto.EndPoint?.Price;
            }

            // 再描画
            drawing.Render(avaPlot);
            return drawing;
        }

        /// <summary>
        /// Only the price level matters for a horizontal line. Price is preferred over Y, and
        /// chartData is not used here.
        /// </summary>
        private static HorizontalLineDrawing? CreateHorizontalLine(DrawingStateDto dto, AvaPlot avaPlot, List<Domain.Models.OHLCData>? chartData = null)
        {
            if (dto.StartPoint == null)
                return null;

            var drawing = new HorizontalLineDrawing(dto.StartPoint.Price ?? dto.StartPoint.Y)
            {
                DrawingSettings =
                {
                    Name = dto.Name,
                    Color = HexToColor(dto.Color),
                    Thickness = dto.Thickness,
                    LinePattern = ParseLinePattern(dto.LinePattern),
                    IsLocked = dto.IsLocked,
                    IsVisible = dto.IsVisible,
                    Opacity = dto.Opacity,
                    Text = dto.Text,
                    TextColor = dto.TextColor != null ? HexToColor(dto.TextColor) : null
                }
            };

            // 再描画
            drawing.Render(avaPlot);
            return drawing;
        }

        /// <summary>
        /// Only StartPoint is read. The time is converted with a dummy price of 0 and only the X
        /// index is kept; without a time or chart data, the stored X index is used as-is.
        /// </summary>
        private static VerticalLineDrawing? CreateVerticalLine(DrawingStateDto dto, AvaPlot avaPlot, List<Domain.Models.OHLCData>? chartData = null)
        {
            if (dto.StartPoint == null)
                return null;

            // 時刻データがあり、chartDataがあれば時刻をインデックスに変換
            double positionIndex;
            if (dto.StartPoint.Time.HasValue && chartData != null && chartData.Count > 0)
            {
                var converter = new GARVARIA.UI.Views.ToolWindow.Chart.CoordinateConverter(chartData);
                positionIndex = converter.TimeToIndex(dto.StartPoint.Time.Value, 0).X;
            }
            else
            {
                // フォールバック：Xインデックスを直接使用（後方互換性）
                positionIndex = dto.StartPoint.X;
            }

            var drawing = new VerticalLineDrawing(positionIndex)
            {
                DrawingSettings =
                {
                    Name = dto.Name,
                    Color = HexToColor(dto.Color),
                    Thickness = dto.Thickness,
                    LinePattern = ParseLinePattern(dto.LinePattern),
                    IsLocked = dto.IsLocked,
                    IsVisible = dto.IsVisible,
                    Opacity = dto.Opacity,
                    Text = dto.Text,
                    TextColor = dto.TextColor != null ? HexToColor(dto.TextColor) : null
                }
            };

            // 再描画
            drawing.Render(avaPlot);
            return drawing;
        }

        /// <summary>
        /// Serves both the "Arrow" and "ArrowedLine" types and resolves coordinates the same way as
        /// CreateTrendLine, including the rule that both times must be present.
        /// </summary>
        private static ArrowedLineDrawing? CreateArrowedLine(DrawingStateDto dto, AvaPlot avaPlot, List<Domain.Models.OHLCData>? chartData = null)
        {
            if (dto.StartPoint == null || dto.EndPoint == null)
                return null;

            // 時刻データがあり、chartDataがあれば時刻をインデックスに変換
            ScottPlot.Coordinates startCoord, endCoord;
            if (dto.StartPoint.Time.HasValue && dto.EndPoint.Time.HasValue && chartData != null && chartData.Count > 0)
            {
                var converter = new GARVARIA.UI.Views.ToolWindow.Chart.CoordinateConverter(chartData);
                startCoord = converter.TimeToIndex(dto.StartPoint.Time.Value, dto.StartPoint.Price ?? dto.StartPoint.Y);
                endCoord = converter.TimeToIndex(dto.EndPoint.Time.Value, dto.EndPoint.Price ?? dto.EndPoint.Y);
            }
            else
            {
                // フォールバック：Xインデックスを直接使用
                startCoord = new ScottPlot.Coordinates(dto.StartPoint.X, dto.StartPoint.Y);
                endCoord = new ScottPlot.Coordinates(dto.EndPoint.X, dto.EndPoint.Y);
            }

            var drawing = new ArrowedLineDrawing(startCoord, endCoord)
            {
                DrawingSettings =
                {
                    Name = dto.Name,
                    Color = HexToColor(dto.Color),
                    Thickness = dto.Thickness,
                    LinePattern = ParseLinePattern(dto.LinePattern),
                    IsLocked = dto.IsLocked,
                    IsVisible = dto.IsVisible,
                    Opacity = dto.Opacity,
                    Text = dto.Text,
                    TextColor = dto.TextColor != null ? HexToColor(dto.TextColor) : null
                }
            };

            if (drawing.DrawingSettings is ArrowDrawingSettings arrowSettings)
            {
                arrowSettings.ShowStartMarker = dto.ShowStartMarker;
                arrowSettings.ShowEndMarker = dto.ShowEndMarker;
                arrowSettings.StartMarkerShape = ParseMarkerShape(dto.StartMarkerShape);
                arrowSettings.EndMarkerShape = ParseMarkerShape(dto.EndMarkerShape);
                arrowSettings.MarkerSize = dto.MarkerSize;
                arrowSettings.ExtendLeft = dto.ExtendLeft;
                arrowSettings.ExtendRight = dto.ExtendRight;
                // The DTO's arrow-head fields are nullable. A record saved from a drawing with no
                // arrow settings gets a size of 15, an angle of 30 and a filled head.
                arrowSettings.ArrowHeadSize = dto.ArrowHeadSize ?? 15;
                arrowSettings.ArrowHeadAngle = dto.ArrowHeadAngle ?? 30;
                arrowSettings.FillArrowHead = dto.FillArrowHead ?? true;

                // 時刻データを保存
                arrowSettings.StartTime = dto.StartPoint?.Time;
                arrowSettings.StartPrice = dto.StartPoint?.Price;
                arrowSettings.EndTime = dto.EndPoint?.Time;
                arrowSettings.EndPrice = dto.EndPoint?.Price;
            }

            // 再描画
            drawing.Render(avaPlot);
            return drawing;
        }

        /// <summary>
        /// Coordinates resolve as in CreateTrendLine. Unlike trend and arrowed lines, ExtendLeft
        /// and ExtendRight from the DTO are not copied onto a ray's settings.
        /// </summary>
        private static RayDrawing? CreateRay(DrawingStateDto dto, AvaPlot avaPlot, List<Domain.Models.OHLCData>? chartData = null)
        {
            if (dto.StartPoint == null || dto.EndPoint == null)
                return null;

            // 時刻データがあり、chartDataがあれば時刻をインデックスに変換
            ScottPlot.Coordinates startCoord, endCoord;
            if (dto.StartPoint.Time.HasValue && dto.EndPoint.Time.HasValue && chartData != null && chartData.Count > 0)
            {
                var converter = new GARVARIA.UI.Views.ToolWindow.Chart.CoordinateConverter(chartData);
                startCoord = converter.TimeToIndex(dto.StartPoint.Time.Value, dto.StartPoint.Price ?? dto.StartPoint.Y);
                endCoord = converter.TimeToIndex(dto.EndPoint.Time.Value, dto.EndPoint.Price ?? dto.EndPoint.Y);
            }
            else
            {
                // フォールバック：Xインデックスを直接使用
                startCoord = new ScottPlot.Coordinates(dto.StartPoint.X, dto.StartPoint.Y);
                endCoord = new ScottPlot.Coordinates(dto.EndPoint.X, dto.EndPoint.Y);
            }

            var drawing = new RayDrawing(startCoord, endCoord)
            {
                DrawingSettings =
                {
                    Name = dto.Name,
                    Color = HexToColor(dto.Color),
                    Thickness = dto.Thickness,
                    LinePattern = ParseLinePattern(dto.LinePattern),
                    IsLocked = dto.IsLocked,
                    IsVisible = dto.IsVisible,
                    Opacity = dto.Opacity,
                    Text = dto.Text,
                    TextColor = dto.TextColor != null ? HexToColor(dto.TextColor) : null
                }
            };

            if (drawing.DrawingSettings is RayDrawingSettings raySettings)
            {
                raySettings.ShowStartMarker = dto.ShowStartMarker;
                raySettings.ShowEndMarker = dto.ShowEndMarker;
                raySettings.StartMarkerShape = ParseMarkerShape(dto.StartMarkerShape);
                raySettings.EndMarkerShape = ParseMarkerShape(dto.EndMarkerShape);
                raySettings.MarkerSize = dto.MarkerSize;

                // 時刻データを保存
                raySettings.StartTime = dto.StartPoint?.Time;
                raySettings.StartPrice = dto.StartPoint?.Price;
                raySettings.EndTime = dto.EndPoint?.Time;
                raySettings.EndPrice = dto.EndPoint?.Price;
            }

            // 再描画
            drawing.Render(avaPlot);
            return drawing;
        }

        /// <summary>
        /// Positioned like a vertical line: a stored time converts to an X index through the chart
        /// data, and otherwise the raw X is used.
        /// </summary>
        private static ChartMarkerDrawing? CreateChartMarker(DrawingStateDto dto, AvaPlot avaPlot, List<Domain.Models.OHLCData>? chartData = null)
        {
            if (dto.StartPoint == null)
                return null;

            // 時刻データがあり、chartDataがあれば時刻をインデックスに変換
            double positionIndex;
            if (dto.StartPoint.Time.HasValue && chartData != null && chartData.Count > 0)
            {
                var converter = new GARVARIA.UI.Views.ToolWindow.Chart.CoordinateConverter(chartData);
                positionIndex = converter.TimeToIndex(dto.StartPoint.Time.Value, 0).X;
            }
            else
            {
                // フォールバック：Xインデックスを直接使用（後方互換性）
                positionIndex = dto.StartPoint.X;
            }

            var drawing = new ChartMarkerDrawing(positionIndex)
            {
                DrawingSettings =
                {
                    Name = dto.Name,
                    Color = HexToColor(dto.Color),
                    Thickness = dto.Thickness,
                    LinePattern = ParseLinePattern(dto.LinePattern),
                    IsLocked = dto.IsLocked,
                    IsVisible = dto.IsVisible,
                    Opacity = dto.Opacity,
                    Text = dto.Text,
                    TextColor = dto.TextColor != null ? HexToColor(dto.TextColor) : null
                }
            };

            // 再描画
            drawing.Render(avaPlot);
            return drawing;
        }

        #endregion

        #region 色・線パターン変換ヘルパー

        /// <summary>
        /// ScottPlot.Colorから#RRGGBBAA形式の16進数文字列に変換
        /// </summary>
        private static string ColorToHex(ScottPlot.Color color)
        {
            // Each channel is formatted as two uppercase hex digits, with alpha last. For example,
            // R 255, G 128, B 0 and A 255 gives "#FF8000FF", the order HexToColor reads back.
            return $"#{color.R:X2}{color.G:X2}{color.B:X2}{color.A:X2}";
        }

        /// <summary>
        /// ScottPlot.LinePatternから文字列表現に変換
        /// </summary>
        private static string GetLinePatternName(ScottPlot.LinePattern linePattern)
        {
            // Matches the four standard patterns by Equals. Otherwise it uses ToString unless the
            // result is empty or contains "ScottPlot", which suggests a default type name, and
            // falls back to "Solid". A name taken from ToString that ParseLinePattern does not
            // know restores as Solid.
            try
            {
                // 静的フィールドで比較
                if (linePattern.Equals(ScottPlot.LinePattern.Solid))
                    return "Solid";
                if (linePattern.Equals(ScottPlot.LinePattern.Dotted))
                    return "Dotted";
                if (linePattern.Equals(ScottPlot.LinePattern.Dashed))
                    return "Dashed";
                if (linePattern.Equals(ScottPlot.LinePattern.DenselyDashed))
                    return "DenselyDashed";

                // フォールバック: ToString()の結果を試す
                var patternString = linePattern.ToString();
                if (!string.IsNullOrEmpty(patternString) && !patternString.Contains("ScottPlot"))
                    return patternString;

                // 不明な場合はSolidを返す
                return "Solid";
            }
            catch
            {
                return "Solid";
            }
        }

        /// <summary>
        /// #RRGGBBAA形式の16進数文字列をScottPlot.Colorに変換
        /// </summary>
        private static ScottPlot.Color HexToColor(string hex)
        {
            // TrimStart removes every leading '#'. A six-digit value gets an opaque alpha
            // appended, so "#FF8000" becomes "FF8000FF", and any other length returns Blue.
            hex = hex.TrimStart('#');

            if (hex.Length == 6)
                hex += "FF";  // アルファ値が省略された場合はFF（不透明）

            if (hex.Length != 8)
                return ScottPlot.Colors.Blue;

            try
            {
                // Convert.ToByte with base 16 throws on non-hex characters such as "GG", and the
                // catch below turns that into Blue.
                var r = Convert.ToByte(hex.Substring(0, 2), 16);
                var g = Convert.ToByte(hex.Substring(2, 2), 16);
                var b = Convert.ToByte(hex.Substring(4, 2), 16);
                var a = Convert.ToByte(hex.Substring(6, 2), 16);
                return new ScottPlot.Color(r, g, b, a);
            }
            catch
            {
                return ScottPlot.Colors.Blue;
            }
        }

        /// <summary>
        /// The match ignores case, so "dashed" and "Dashed" both work. A null pattern makes the
        /// switch input null, which falls to the default Solid.
        /// </summary>
        private static LinePattern ParseLinePattern(string? pattern)
        {
            try
            {
                return pattern?.ToUpperInvariant() switch
                {
                    "SOLID" => LinePattern.Solid,
                    "DOTTED" => LinePattern.Dotted,
                    "DASHED" => LinePattern.Dashed,
                    "DENSELYDASHED" => LinePattern.DenselyDashed,
                    _ => LinePattern.Solid
                };
            }
            catch
            {
                return LinePattern.Solid;
            }
        }

        /// <summary>
        /// Enum.TryParse returns false for null or for a name not in MarkerShape, and the shape
        /// then defaults to FilledCircle. This overload matches names case-sensitively, and it also
        /// accepts numeric strings.
        /// </summary>
        private static MarkerShape ParseMarkerShape(string? shape)
        {
            if (!Enum.TryParse<MarkerShape>(shape, out var result))
                return MarkerShape.FilledCircle;

            return result;
        }
        #endregion
    }
}
