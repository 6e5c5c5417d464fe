/*
 * Pairs a ClientId with a SymbolId to ask for one symbol by id.
 */
namespace BriveTra.Core.Models.Market.Symbols;

using ValueObject;

public class GetSymbolByIdRequest
{
    public ClientId ClientId { get; set; }
    public SymbolId Id { get; set; }
}
