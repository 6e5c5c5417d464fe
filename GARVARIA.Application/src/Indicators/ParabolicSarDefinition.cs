/*
 * Builds the static description of the Parabolic SAR indicator: its identifier, display names,
 * category, two numeric inputs, three style settings and one output series. The object holds only
 * metadata and no calculation. It is flagged for drawing on the price chart itself because
 * IsOverlay is set. Each call to Create builds a new instance, so a caller can change what it
 * receives without affecting later calls.
 */
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Definition for Parabolic SAR indicator
/// </summary>
public static class ParabolicSarDefinition
{
    /// <summary>
    /// Type, ShortName and the single output all use the same string "SAR".
    /// </summary>
    public static IndicatorDefinition Create()
    {
        return new IndicatorDefinition
        {
            Type = "SAR",
            DisplayName = "Parabolic SAR",
            ShortName = "SAR",
            Description = "Stop And Reverse indicator that provides entry and exit points",
            Category = "Trend",
            IsOverlay = true, // Overlay on price chart
            Inputs = new List<IndicatorInputDefinition>
            {
                new()
                {
                    // Both inputs are doubles declared with bounds of 0.001 through 1.0. With the
                    // defaults, the Maximum cap is ten times the Step (0.2 / 0.02).
                    Name = "Step",
                    DisplayName = "Step (Acceleration Factor)",
                    Type = IndicatorInputType.Double,
                    DefaultValue = 0.02,
                    MinValue = 0.001,
                    MaxValue = 1.0,
                    Description = "Acceleration Factor increment",
                    Order = 1
                },
                new()
                {
                    Name = "Maximum",
                    DisplayName = "Maximum",
                    Type = IndicatorInputType.Double,
                    DefaultValue = 0.2,
                    MinValue = 0.001,
                    MaxValue = 1.0,
                    Description = "Maximum value of Acceleration Factor",
                    Order = 2
                }
            },
            Styles = new List<IndicatorStyleDefinition>
            {
                new()
                {
                    // Styles reuse IndicatorInputType for their kind. SARColor picks one of ten
                    // named colors and defaults to Yellow. DotSize is an integer from 1 to 10 and
                    // defaults to 3. IsVisible is a boolean defaulting to true, and Order sets
                    // their sequence.
                    Name = "SARColor",
                    DisplayName = "SAR Color",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Yellow",
                    EnumTypeName = "Color",
                    EnumValues = new List<string> { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black" },
                    Description = "Color of the SAR dots",
                    Order = 1
                },
                new()
                {
                    Name = "DotSize",
                    DisplayName = "Dot Size",
                    Type = IndicatorInputType.Int,
                    DefaultValue = 3,
                    MinValue = 1,
                    MaxValue = 10,
                    Description = "Size of the SAR dots",
                    Order = 2
                },
                new()
                {
                    Name = "IsVisible",
                    DisplayName = "Visible",
                    Type = IndicatorInputType.Bool,
                    DefaultValue = true,
                    Description = "Show/hide indicator",
                    Order = 3
                }
            },
            Outputs = new List<IndicatorOutputDefinition>
            {
                new() { Name = "SAR", DisplayName = "Parabolic SAR", Order = 1 }
            }
        };
    }
}
