using System;

namespace GARVARIA.Domain.DTOs
{
    /// <summary>
    /// Saved chart drawing: its common settings, its anchor points and the settings of its kind.
    /// </summary>
    public class DrawingStateDto
    {
        public string Id { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Color { get; set; } = "#0000FF";
        public float Thickness { get; set; } = 2;
        public string LinePattern { get; set; } = "Solid";
        public bool IsLocked { get; set; }
        public bool IsVisible { get; set; } = true;
        public double Opacity { get; set; } = 1.0;
        public string? Text { get; set; }
        public string? TextColor { get; set; }

        public CoordinateDto? StartPoint { get; set; }
        public CoordinateDto? EndPoint { get; set; }

        public bool ShowStartMarker { get; set; } = true;
        public bool ShowEndMarker { get; set; } = true;
        public string StartMarkerShape { get; set; } = string.Empty;
        public string EndMarkerShape { get; set; } = string.Empty;
        public float MarkerSize { get; set; } = 8;
        public bool ExtendLeft { get; set; }
        public bool ExtendRight { get; set; }

        public double? ArrowHeadSize { get; set; }
        public double? ArrowHeadAngle { get; set; }
        public bool? FillArrowHead { get; set; }
    }

    /// <summary>
    /// A drawing point: plot coordinates, and the bar time and price when they are known.
    /// </summary>
    public class CoordinateDto
    {
        public double X { get; set; }
        public double Y { get; set; }
        public DateTime? Time { get; set; }
        public double? Price { get; set; }
    }
}
