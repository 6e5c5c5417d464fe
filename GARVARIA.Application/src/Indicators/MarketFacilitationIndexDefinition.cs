/*
 * Builds the descriptor for the Market Facilitation Index: it has no inputs, a color style and a
 * visibility style, and a single output series named "MFI".
 */
using System.Collections.Generic;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Market Facilitation Index (MFI) indicator definition - Bill Williams
/// MFI = (High - Low) / Volume
/// </summary>
public static class MarketFacilitationIndexDefinition
{
    public static IndicatorDefinition Create()
    {
        // Type matches the IndicatorType of MarketFacilitationIndexCalculator. The empty Inputs
        // list fits that calculator, which reads nothing from InputValues and computes (High -
        // Low) / Volume from each candle alone.
        return new IndicatorDefinition
        {
            Type = "MarketFacilitationIndex",
            DisplayName = "Market Facilitation Index",
            ShortName = "BW MFI",
            Description = "Bill Williams' Market Facilitation Index - Measures market efficiency",
            Category = "Bill Williams",
            IsOverlay = false,
            Inputs = new List<IndicatorInputDefinition>
            {
                // No inputs - MFI is fixed calculation
            },
            Styles = new List<IndicatorStyleDefinition>
            {
                new()
                {
                    // The default, DodgerBlue, is the last name in this color list; the other
                    // names are the same ten that the MACD color styles offer.
                    Name = "MFIColor",
                    DisplayName = "MFI Color",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "DodgerBlue",
                    EnumTypeName = "Color",
                    EnumValues = new List<string> { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black", "DodgerBlue" },
                    Description = "Color of the MFI bars",
                    Order = 1
                },
                new()
                {
                    Name = "IsVisible",
                    DisplayName = "Visible",
                    Type = IndicatorInputType.Boolean,
                    DefaultValue = true,
                    Description = "Show/hide indicator",
                    Order = 2
                }
            },
            Outputs = new List<IndicatorOutputDefinition>
            {
                new() 
                { 
                    // "MFI" is the key the calculator writes into instance.Series and into its
                    // CachedResults.
                    Name = "MFI", 
                    DisplayName = "Market Facilitation Index", 
                    Order = 1
                }
            }
        };
    }
}
