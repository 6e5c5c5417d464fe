/*
 * Describes a symbol group by id, optional parent id and optional name.
 */
using System.Text.Json.Serialization;

namespace BriveTra.Core.Models.Market.Symbols;

public sealed class SymbolsGroup
{
    public ulong Id { get; set; }
    public ulong? ParentId { get; set; }
    public string? Name { get; set; }
}
