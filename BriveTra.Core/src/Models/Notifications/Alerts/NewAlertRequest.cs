/*
 * Carries the fields for a new alert and rejects undefined enum values at the moment they are
 * assigned. Condition and Type are read from JSON as numbers and checked in their setters, so a
 * bad number fails during deserialization.
 */
using System.Text.Json.Serialization;
using BriveTra.Core.Enums;
using BriveTra.Core.Exceptions;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.Notifications.Alerts;

/// <summary>
/// New Alert Request Data Transfer Object.
/// Used for API requests/responses.
/// </summary>
public class NewAlertRequest
{
    /// <summary>
    /// These start at the enum's zero value. If the JSON omits Condition or Type, the setter never
    /// runs and that value is kept without being checked.
    /// </summary>
    private EnAlertConditions _condition;
    private EnAlertType _type;

    public AccountId AccountId { get; set; }
    public SymbolId? SymbolId { get; set; }

    [JsonConverter(typeof(JsonNumberEnumConverter<EnAlertConditions>))]
    public EnAlertConditions Condition
    {
        get => _condition;
        set
        {
            // Enum.IsDefined rejects any number that matches no declared member, for example 99
            // when no member has that value. ValidationException is then thrown and the field
            // keeps its previous value.
            if (!Enum.IsDefined(value))
                throw new ValidationException("Invalid alert condition.");
            _condition = value;
        }
    }

    [JsonConverter(typeof(JsonNumberEnumConverter<EnAlertType>))]
    public EnAlertType Type
    {
        get => _type;
        set
        {
            if (!Enum.IsDefined(value))
                throw new ValidationException("Invalid alert type.");
            _type = value;
        }
    }

    public double Value { get; set; }
}
