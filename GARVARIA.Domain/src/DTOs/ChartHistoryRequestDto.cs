using BriveTra.Core.Models.ValueObject;

namespace GARVARIA.Domain.DTOs
{
    /// <summary>
    /// Request for the last candles of a symbol at one period.
    /// </summary>
    public class ChartHistoryRequestDto
    {
        public ClientId ClientId { get; set; }
        public SymbolId SymbolId { get; set; }
        public int Period { get; set; }
        public int NumbersOfCandles { get; set; }
    }
}
