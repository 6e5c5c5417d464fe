/*
 * Groups every piece of a saved workspace into one object: chart layout, toolbar, dock panels,
 * main window, visible symbols, theme, and per-key drawings and indicators. Nullable sections stay
 * null when a template leaves them out.
 */
using System.Collections.Generic;
using GARVARIA.Domain.Models.Toolbar;

namespace GARVARIA.Domain.DTOs
{
    public class WorkspaceTemplateDto
    {
        public string FormatVersion { get; set; } = "1.0";

        public TemplateMetadataDto Metadata { get; set; } = new TemplateMetadataDto();

        public WorkspaceStateDto? WorkspaceState { get; set; }

        public ToolbarConfiguration? ToolbarConfiguration { get; set; }

        public DockPanelStateDto? DockPanelState { get; set; }

        public MainWindowSettingsDto? MainWindowSettings { get; set; }

        public SymbolDisplayListDto? SymbolDisplayList { get; set; }

        public bool IsDarkMode { get; set; }

        /// <summary>
        /// Keys map to lists; an empty dictionary means no drawings or indicators were saved.
        /// </summary>
        public Dictionary<string, List<DrawingStateDto>> ChartDrawings { get; set; } = new();

        public Dictionary<string, List<IndicatorInstanceSnapshotDto>> ChartIndicators { get; set; } = new();
    }
}
