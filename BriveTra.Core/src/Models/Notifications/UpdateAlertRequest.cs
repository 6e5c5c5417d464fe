/*
 * Carries changes for an existing alert, identified by Id. It checks Condition and Type in their
 * setters the same way a new-alert request does, and adds an Enabled flag.
 */
using System.Text.Json.Serialization;
using BriveTra.Core.Enums;
using BriveTra.Core.Exceptions;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.Notifications;

public sealed class UpdateAlertRequest
{
    /// <summary>
    /// A Condition or Type left out of the JSON keeps the enum's zero value and never passes
    /// through the check.
    /// </summary>
    private EnAlertConditions _condition;
    private EnAlertType _type;

    public ulong Id { get; set; }
    public AccountId AccountId { get; set; }
    public SymbolId? SymbolId { get; set; }

    [JsonConverter(
        typeof(JsonNumberEnumConverter<EnAlertConditions>))]
    public EnAlertConditions Condition
    {
        get => _condition;
        set
        {
            // A number that matches no declared member throws ValidationException, and _condition
            // is left unchanged.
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
            // Same rule as Condition: an undefined number throws and _type keeps its old value.
            if (!Enum.IsDefined(value))
                throw new ValidationException("Invalid alert type.");
            _type = value;
        }
    }
    public double Value { get; set; }
    public bool Enabled { get; set; }
}
