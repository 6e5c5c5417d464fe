namespace GARVARIA.Application.Trading;

/// <summary>
/// Trading specification of one symbol: price step, volume limits and contract size.
/// </summary>
public sealed record SymbolSpec(string Symbol, decimal Point, decimal TickValue, decimal MinVolume, decimal MaxVolume,
    decimal VolumeStep, decimal ContractSize, int Digits);
