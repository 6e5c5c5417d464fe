using System;
using System.Collections.Generic;
using BriveTra.Core.Models.ValueObject;

namespace GARVARIA.Domain.DTOs
{
    /// <summary>
    /// Container for complete workspace state serialization
    /// Saves both chart tabs and MDI windows with their respective positions and settings
    /// </summary>
    public class WorkspaceStateDto
    {
        public int Version { get; set; } = 1;
        /// <summary>
        /// This has no initializer and stays DateTime.MinValue until it is set.
        /// </summary>
        public DateTime LastSaved { get; set; }
        /// <summary>
        /// Null when no tab or MDI window is recorded as active.
        /// </summary>
        public string? ActiveTabId { get; set; }
        public string? ActiveMdiWindowId { get; set; }

        /// <summary>
        /// List of chart tab states for current session
        /// </summary>
        public List<ChartTabStateDto> Tabs { get; set; } = new();

        /// <summary>
        /// List of MDI window states for current session
        /// </summary>
        public List<MdiWindowStateDto> MdiWindows { get; set; } = new();

        /// <summary>
        /// List of detached window states for multi-monitor workspace restoration
        /// </summary>
        public List<DetachedWindowStateDto> DetachedWindows { get; set; } = new();
    }

    /// <summary>
    /// Lightweight DTO for serializing chart tab state
    /// Contains only essential visual state needed for restoration
    /// </summary>
    public class ChartTabStateDto
    {
        public string TabId { get; set; } = string.Empty;
        public SymbolId SymbolId { get; set; }
        public string SymbolName { get; set; } = string.Empty;
        public int Timeframe { get; set; }
        public int DisplayOrder { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime ModifiedAt { get; set; }

        /// <summary>
        /// Saved axis limits. A null leaves that limit unsaved, and the X and Y pairs are
        /// independent of each other.
        /// </summary>
        public double? XMin { get; set; }
        public double? XMax { get; set; }
        public double? YMin { get; set; }
        public double? YMax { get; set; }
    }

    /// <summary>
    /// Lightweight DTO for serializing detached window state
    /// Contains chart state, floating window placement, and monitor information
    /// </summary>
    public class DetachedWindowStateDto
    {
        public string ChartId { get; set; } = string.Empty;
        public SymbolId SymbolId { get; set; }
        public string SymbolName { get; set; } = string.Empty;
        public int Timeframe { get; set; }
        public int DisplayOrder { get; set; }

        /// <summary>
        /// X, Y, Width and Height place the window itself. The Monitor* fields below record the
        /// index and bounds of the monitor it was on when saved.
        /// </summary>
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        /// <summary>
        /// Kept as text. "Normal" applies when the field is absent.
        /// </summary>
        public string WindowState { get; set; } = "Normal";

        /// <summary>
        /// Defaults to 0 when absent.
        /// </summary>
        public int MonitorIndex { get; set; }
        public double MonitorX { get; set; }
        public double MonitorY { get; set; }
        public double MonitorWidth { get; set; }
        public double MonitorHeight { get; set; }

        public double? XMin { get; set; }
        public double? XMax { get; set; }
        public double? YMin { get; set; }
        public double? YMax { get; set; }

        public DateTime CreatedAt { get; set; }
        public DateTime ModifiedAt { get; set; }
    }
}
