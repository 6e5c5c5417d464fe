using BriveTra.Core.Models.Market.Symbols;

namespace GARVARIA.UI.Services.Trading;

/// <summary>
/// The outcome of TradeRequestValidator.Validate: allowed, or refused with the tradability
/// reason and the title and message shown to the user.
/// </summary>
public sealed class TradeValidationResult
{
    public TradeValidationResult(bool isAllowed, EnTradabilityReason reason, string title, string message)
    {
        IsAllowed = isAllowed;
        Reason = reason;
        Title = title;
        Message = message;
    }

    public bool IsAllowed { get; }
    public EnTradabilityReason Reason { get; }
    public string Title { get; }
    public string Message { get; }

    public static TradeValidationResult Allow() => new(true, EnTradabilityReason.Allowed, string.Empty, string.Empty);
}
