using System;

namespace GARVARIA.Domain.DTOs
{
    /// <summary>
    /// Name, origin and contents count of a workspace template.
    /// </summary>
    public class TemplateMetadataDto
    {
        public string Name { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; }
        public string AppVersion { get; set; } = string.Empty;
        public int ChartCount { get; set; }
        public int SymbolCount { get; set; }
    }
}
