/*
 * Describes the Klinger oscillator to the indicator service: its type key, names, category, three
 * period inputs, four style settings and two outputs. The bootstrapper reaches it by replacing
 * "Calculator" with "Definition" in the calculator's type name and invoking this public
 * parameterless static Create. It then registers the result together with the calculator. The Type
 * string, input names and output names are matched as plain strings against the calculator's
 * IndicatorType, InputValues keys and Series keys, so renaming one side alone breaks the pairing.
 */
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Metadata definition for Klinger Volume Oscillator indicator.
/// Combines volume and price to identify long-term money flow trends while remaining sensitive to short-term fluctuations.
/// </summary>
public static class KlingerVolumeOscillatorDefinition
{
    /// <summary>
    /// Builds a new definition object on each call; nothing is cached or shared between callers.
    /// </summary>
    public static IndicatorDefinition Create()
    {
        return new IndicatorDefinition
        {
            Type = "KlingerVolumeOscillator",
            DisplayName = "Klinger Volume Oscillator",
            ShortName = "KVO",
            Description = "Combines volume and price to identify long-term money flow trends while remaining sensitive to short-term fluctuations",
            Category = "Volume",
            IsOverlay = false,

            Inputs = new List<IndicatorInputDefinition>
            {
                new IndicatorInputDefinition
                {
                    // Defaults 34, 55 and 13 repeat the fallbacks the calculator uses when a key
                    // is absent; changing only one side makes a missing input and a default input
                    // behave differently. Each range, 1 to 500, is set per input on its own.
                    // LongPeriod also sets how many leading bars the calculator leaves null.
                    Name = "ShortPeriod",
                    DisplayName = "Short Period",
                    Type = IndicatorInputType.Integer,
                    DefaultValue = 34,
                    MinValue = 1,
                    MaxValue = 500,
                    Order = 1
                },
                new IndicatorInputDefinition
                {
                    Name = "LongPeriod",
                    DisplayName = "Long Period",
                    Type = IndicatorInputType.Integer,
                    DefaultValue = 55,
                    MinValue = 1,
                    MaxValue = 500,
                    Order = 2
                },
                new IndicatorInputDefinition
                {
                    Name = "SignalPeriod",
                    DisplayName = "Signal Period",
                    Type = IndicatorInputType.Integer,
                    DefaultValue = 13,
                    MinValue = 1,
                    MaxValue = 500,
                    Order = 3
                },
            },

            Styles = new List<IndicatorStyleDefinition>
            {
                new IndicatorStyleDefinition
                {
                    // The calculator reads none of these styles. Both colour choices share the
                    // same ten-name list, with the KVO line defaulting to Blue and the signal line
                    // to Red.
                    Name = "KVOLineColor",
                    DisplayName = "KVO Color",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Blue",
                    EnumTypeName = "Color",
                    EnumValues = new List<string> { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black" },
                    Order = 1
                },
                new IndicatorStyleDefinition
                {
                    Name = "SignalLineColor",
                    DisplayName = "Signal Color",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Red",
                    EnumTypeName = "Color",
                    EnumValues = new List<string> { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black" },
                    Order = 2
                },
                new IndicatorStyleDefinition
                {
                    Name = "LineWidth",
                    DisplayName = "Line Width",
                    Type = IndicatorInputType.Integer,
                    DefaultValue = 1,
                    MinValue = 1,
                    MaxValue = 10,
                    Order = 3
                },
                new IndicatorStyleDefinition
                {
                    Name = "IsVisible",
                    DisplayName = "Visible",
                    Type = IndicatorInputType.Boolean,
                    DefaultValue = true,
                    Order = 4
                },
            },

            Outputs = new List<IndicatorOutputDefinition>
            {
                new IndicatorOutputDefinition
                {
                    // Output order puts KVO first, which is also the list the calculator returns;
                    // Signal is reachable only through the instance's Series or the cached
                    // results.
                    Name = "KVO",
                    DisplayName = "KVO",
                    Order = 1
                },
                new IndicatorOutputDefinition
                {
                    Name = "Signal",
                    DisplayName = "Signal",
                    Order = 2
                }
            }
        };
    }
}
