using System;
using System.Collections.Generic;
using BriveTra.Core.Models.ValueObject;
using System.Text.Json.Serialization;

namespace GARVARIA.Domain.DTOs
{
    /// <summary>
    /// Container for visible symbols list
    /// Stores symbol ID and name for each visible symbol
    /// </summary>
    public class SymbolDisplayListDto
    {
        /// <summary>
        /// Entries keep their stored order. Nothing here prevents two entries with the same
        /// SymbolId.
        /// </summary>
        [JsonPropertyName("symbols")]
        public List<SymbolDisplayItemDto> Symbols { get; set; } = new();

        [JsonPropertyName("lastUpdated")]
        public DateTime LastUpdated { get; set; } = DateTime.UtcNow;
    }

    /// <summary>
    /// Individual symbol item stored in visible symbols list
    /// </summary>
    public class SymbolDisplayItemDto
    {
        [JsonPropertyName("symbolId")]
        public SymbolId SymbolId { get; set; }

        [JsonPropertyName("symbolName")]
        public string SymbolName { get; set; } = string.Empty;

        /// <summary>
        /// AddedAt and LastUpdated take the UTC time at construction. An item loaded without the
        /// field therefore gets the load time, not the time it was added.
        /// </summary>
        [JsonPropertyName("addedAt")]
        public DateTime AddedAt { get; set; } = DateTime.UtcNow;
    }
}
