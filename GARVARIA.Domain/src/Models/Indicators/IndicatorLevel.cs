/*
 * Holds display settings for one horizontal indicator level: integer value, line colour, style,
 * width, description and visibility.
 */
namespace GARVARIA.Domain.Models.Indicators
{
    public class IndicatorLevel
    {
        public int Value { get; set; }
        public string LineColor { get; set; } = "Blue";
        public string LineStyle { get; set; } = "Solid";
        public int LineWidth { get; set; } = 1;
        public string Description { get; set; } = string.Empty;
        public bool IsVisible { get; set; } = true;
    }
}
