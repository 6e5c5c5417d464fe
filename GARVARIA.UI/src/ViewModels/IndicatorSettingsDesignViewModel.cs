/*
 * Supplies sample data for designing the indicator settings view. IndicatorStyleViewModel holds
 * one style's definition and its current value as a plain object. It exposes that value through
 * three typed properties, each reading null unless the style's kind matches, so each editor can
 * bind to the property for its kind. Any write to CurrentValue raises change notices for all three
 * typed properties. IndicatorSettingsDesignViewModel fills its inherited title, inputs and styles
 * with fixed moving-average samples.
 */
using System.Collections.Generic;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.UI.ViewModels
{
    public class IndicatorStyleViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        private object? _currentValue;
        public object? CurrentValue
        {
            get => _currentValue;
            set
            {
                // SetProperty returns false for an equal value, so an unchanged write raises no
                // notices for the typed views.
                if (SetProperty(ref _currentValue, value))
                {
                    OnPropertyChanged(nameof(NumericValue));
                    OnPropertyChanged(nameof(BooleanValue));
                    OnPropertyChanged(nameof(StringValue));
                }
            }
        }
        /// <summary>
        /// Starts null despite its type; the typed properties check for null, so reads before a
        /// definition is assigned yield null.
        /// </summary>
        private IndicatorStyleDefinition _definition = null!;
        public IndicatorStyleDefinition Definition { get => _definition; set => SetProperty(ref _definition, value); }

        // Editor kind of the style's type (Color and MultipleChoice are choices like Enum).
        private string? Kind => _definition == null ? null : GARVARIA.UI.Converters.IndicatorInputTypeConverter.KindOf(_definition.Type);

        public double? NumericValue
        {
            get 
            { 
                try 
                { 
                    // Only number kinds (whole or decimal) expose a number, so bindings for other
                    // kinds read null.
                    if (Kind != "Integer" && Kind != "Decimal") return null; 
                    return _currentValue == null ? null : System.Convert.ToDouble(_currentValue); 
                } 
                catch 
                { 
                    return null; 
                } 
            }
            set 
            { 
                // A cleared (null) number is ignored and the last value stays. An Integer style
                // stores an int, so 2.6 becomes 3 via Convert.ToInt32; any other type stores a
                // double.
                if (value.HasValue)
                {
                    if (_definition?.Type == IndicatorInputType.Integer)
                        CurrentValue = System.Convert.ToInt32(value.Value);
                    else 
                        CurrentValue = System.Convert.ToDouble(value.Value);
                }
            }
        }
        
        public bool? BooleanValue
        {
            get 
            { 
                // Checks the declared type rather than Kind, and a stored value that is not a bool
                // also reads null.
                if (_definition?.Type != IndicatorInputType.Boolean) return null; 
                return _currentValue is bool b ? b : null; 
            }
            set 
            { 
                if (_definition?.Type == IndicatorInputType.Boolean && value.HasValue) 
                    CurrentValue = value.Value; 
            }
        }
        
        public string? StringValue
        {
            get 
            { 
                if (Kind != "Enum") return null; 
                return _currentValue?.ToString(); 
            }
            set 
            { 
                // A null string is ignored, so clearing a selection keeps the previous value.
                if (Kind == "Enum" && value != null) 
                    CurrentValue = value; 
            }
        }

        public static IndicatorStyleViewModel Mock(string displayName, IndicatorInputType type, object defaultValue, List<string>? enumValues = null)
        {
            // Definition is set before CurrentValue, so the notices CurrentValue raises already
            // see the style's kind. Name drops spaces, turning "Line Width" into "LineWidth".
            return new IndicatorStyleViewModel
            {
                Definition = new IndicatorStyleDefinition
                {
                    Name = displayName.Replace(" ", ""),
                    DisplayName = displayName,
                    Type = type,
                    DefaultValue = defaultValue,
                    EnumValues = enumValues
                },
                CurrentValue = defaultValue
            };
        }
    }

    public class IndicatorSettingsDesignViewModel : IndicatorSettingsViewModel
    {
        public IndicatorSettingsDesignViewModel()
        {
            Title = "Moving Average Settings";
            
            Inputs.Add(IndicatorInputViewModel.Mock("Length", IndicatorInputType.Integer, 14));
            Inputs.Add(IndicatorInputViewModel.Mock("Source", IndicatorInputType.Source, "Close", new List<string> { "Open", "High", "Low", "Close", "HL2", "HLC3", "OHLC4" }));
            
            Styles.Add(IndicatorStyleViewModel.Mock("Line Color", IndicatorInputType.Enum, "Blue", new List<string> { "Blue", "Red", "Green", "Yellow", "White", "Orange", "Purple", "Cyan", "Magenta", "Black" }));
            Styles.Add(IndicatorStyleViewModel.Mock("Line Style", IndicatorInputType.Enum, "Solid", new List<string> { "Solid", "Dashed", "Dotted", "DashDot" }));
            Styles.Add(IndicatorStyleViewModel.Mock("Line Width", IndicatorInputType.Integer, 2));
            Styles.Add(IndicatorStyleViewModel.Mock("Visible", IndicatorInputType.Boolean, true));
        }
    }
}
