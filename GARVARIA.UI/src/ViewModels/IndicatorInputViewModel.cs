/*
 * Lets one calculation input be edited through typed views. The raw value sits in CurrentValue;
 * Kind comes from the definition's Type through IndicatorInputTypeConverter. NumericValue,
 * BooleanValue and StringValue each return null unless Kind matches their kind, and their setters
 * ignore nulls and other kinds. A change to CurrentValue raises all three typed views so every
 * binding re-reads.
 */
using System.Collections.Generic;
using GARVARIA.Domain.Models.Indicators;
using GARVARIA.UI.Converters;

namespace GARVARIA.UI.ViewModels
{
    /// <summary>
    /// One calculation input of the settings dialog, read and written through the view of its kind
    /// (number, check box or choice), as IndicatorStyleViewModel does for a style.
    /// </summary>
    public class IndicatorInputViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        private object? _currentValue;
        public object? CurrentValue
        {
            get => _currentValue;
            set
            {
                // SetProperty returns false for an equal value, so no typed-view notifications
                // fire then.
                if (SetProperty(ref _currentValue, value))
                {
                    OnPropertyChanged(nameof(NumericValue));
                    OnPropertyChanged(nameof(BooleanValue));
                    OnPropertyChanged(nameof(StringValue));
                }
            }
        }
        private IndicatorInputDefinition _definition = null!;
        public IndicatorInputDefinition Definition { get => _definition; set => SetProperty(ref _definition, value); }

        /// <summary>
        /// Null until Definition is set, and every typed view then reads null.
        /// </summary>
        private string? Kind => _definition == null ? null : IndicatorInputTypeConverter.KindOf(_definition.Type);

        public double? NumericValue
        {
            get
            {
                try
                {
                    if (Kind != "Integer" && Kind != "Decimal") return null;
                    return _currentValue == null ? null : System.Convert.ToDouble(_currentValue);
                }
                catch
                {
                    return null;
                }
            }
            // Null is ignored, so clearing the box keeps the last value. Convert.ToInt32 rounds
            // halves to even: 2.5 gives 2 and 3.5 gives 4.
            set
            {
                // Whole-number inputs keep an int, since the calculators read them with Convert.ToInt32.
                if (value.HasValue && Kind == "Integer")
                    CurrentValue = System.Convert.ToInt32(value.Value);
                else if (value.HasValue && Kind == "Decimal")
                    CurrentValue = value.Value;
            }
        }

        public bool? BooleanValue
        {
            // A non-bool value stored under a Boolean kind reads as null.
            get => Kind == "Boolean" && _currentValue is bool b ? b : null;
            set
            {
                if (Kind == "Boolean" && value.HasValue)
                    CurrentValue = value.Value;
            }
        }

        public string? StringValue
        {
            // Returns whatever is stored as text, for example an enum member's name.
            get => Kind is "Enum" or "PriceSource" ? _currentValue?.ToString() : null;
            set
            {
                if (Kind is "Enum" or "PriceSource" && value != null)
                    CurrentValue = value;
            }
        }

        /// <summary>
        /// Builds an instance without a definition source. Name is the display name without spaces
        /// ("Fast Period" gives "FastPeriod"), EnumValues defaults to empty, and CurrentValue
        /// starts at the default.
        /// </summary>
        public static IndicatorInputViewModel Mock(string displayName, IndicatorInputType type, object defaultValue, List<string>? enumValues = null)
        {
            return new IndicatorInputViewModel
            {
                Definition = new IndicatorInputDefinition
                {
                    Name = displayName.Replace(" ", ""),
                    DisplayName = displayName,
                    Type = type,
                    DefaultValue = defaultValue,
                    EnumValues = enumValues ?? new List<string>()
                },
                CurrentValue = defaultValue
            };
        }
    }
}
