using System;

namespace GARVARIA.Domain.Models.Trading;

/// <summary>
///     OHLCV bar model, time is the Open time (UTC).
/// </summary>
public readonly record struct Bar(
    string Symbol,
    DateTime TimeUtc,
    decimal Open,
    decimal High,
    decimal Low,
    decimal Close,
    long Volume
);
