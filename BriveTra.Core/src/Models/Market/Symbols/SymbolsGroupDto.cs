/*
 * Same shape as SymbolsGroup, but the JSON names id, parentId and name are fixed by attribute for
 * System.Text.Json.
 */
using System.Text.Json.Serialization;

namespace BriveTra.Core.Models.Market.Symbols;

public sealed class SymbolsGroupDto
{
    [JsonPropertyName("id")]
    public ulong Id { get; set; }

    [JsonPropertyName("parentId")]
    public ulong? ParentId { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }
}
