using System.Collections.Generic;

namespace GARVARIA.Domain.DTOs
{
    /// <summary>
    /// Saved state of the docked tool panels and the navigator tree.
    /// </summary>
    public class DockPanelStateDto
    {
        public List<PanelStateDto> Panels { get; set; } = new();

        /// <summary>
        /// Ids of the navigator nodes that were expanded.
        /// </summary>
        public List<string> NavigatorExpandedNodes { get; set; } = new();
    }

    /// <summary>
    /// One tool panel: where it is docked and whether it shows.
    /// </summary>
    public class PanelStateDto
    {
        public string PanelId { get; set; } = string.Empty;
        public string DockPosition { get; set; } = "Unknown";
        public bool IsVisible { get; set; }
        public bool IsActiveInGroup { get; set; }
    }
}
