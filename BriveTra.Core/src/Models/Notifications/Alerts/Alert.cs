/*
 * Holds an alert's state: owner account, optional symbol, condition, type, threshold value and
 * enabled flag, plus when and at what price it was hit.
 */
using System.Text.Json.Serialization;
using BriveTra.Core.Enums;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.Notifications.Alerts;

/// <summary>
/// Alert Data Transfer Object.
/// Used for API requests/responses.
/// </summary>
public sealed class Alert
{
    public ulong Id { get; set; }
    public AccountId AccountId { get; set; }
    public SymbolId? SymbolId { get; set; }
    public EnAlertConditions Condition { get; set; }
    public EnAlertType Type { get; set; }
    public double Value { get; set; }
    public bool Enabled { get; set; }
    /// <summary>
    /// Both hit fields are nullable, so an alert with no recorded hit keeps them null rather than
    /// zero.
    /// </summary>
    public DateTime? HitDateTime { get; set; }
    public double? HitPrice { get; set; }
}
