using System;
using System.Collections.Generic;

namespace GARVARIA.Domain.DTOs
{
    /// <summary>
    /// An indicator's settings as carried in a workspace template, without calculated values.
    /// </summary>
    public class IndicatorInstanceSnapshotDto
    {
        public Guid Id { get; set; }
        public string Type { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public bool IsVisible { get; set; } = true;
        public Dictionary<string, object>? InputValues { get; set; }
        public Dictionary<string, object>? StyleValues { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime ModifiedAt { get; set; }
    }
}
