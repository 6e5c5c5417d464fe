namespace GARVARIA.Application.Trading;

/// <summary>
/// Account figures a strategy sees: balance, equity and margin.
/// </summary>
public sealed record AccountState(decimal Balance, decimal Equity, decimal UsedMargin, decimal FreeMargin, decimal MarginLevel);
