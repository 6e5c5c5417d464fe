/*
 * Holds one chart window's symbol, timeframe, on-screen bounds, optional axis limits and
 * timestamps; the bounds default to zero, while the axis limits stay null until set.
 */
using System;
using BriveTra.Core.Models.ValueObject;

namespace GARVARIA.Domain.DTOs
{
    /// <summary>
    /// Saved state of one chart window inside the main window's MDI area.
    /// </summary>
    public class MdiWindowStateDto
    {
        public string ChartId { get; set; } = string.Empty;
        public SymbolId SymbolId { get; set; }
        public string SymbolName { get; set; } = string.Empty;
        public int Timeframe { get; set; }
        public int DisplayOrder { get; set; }

        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public string WindowState { get; set; } = "Normal";

        /// <summary>
        /// Each of the four limits is nullable on its own, so a reader must not assume that a set
        /// XMin means XMax or the Y limits are set too.
        /// </summary>
        public double? XMin { get; set; }
        public double? XMax { get; set; }
        public double? YMin { get; set; }
        public double? YMax { get; set; }

        public DateTime CreatedAt { get; set; }
        public DateTime ModifiedAt { get; set; }
    }
}
