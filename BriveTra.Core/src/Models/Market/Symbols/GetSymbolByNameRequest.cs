/*
 * Pairs a ClientId with a symbol name, which may be null.
 */
namespace BriveTra.Core.Models.Market.Symbols;

using ValueObject;

public class GetSymbolByNameRequest
{
    public ClientId ClientId { get; set; }
    public string? Name { get; set; }
}
