/*
 * Holds one entry for the chart customize panel: an identifier, a display title and a group
 * identifier, all set once in the constructor and read-only afterwards.
 */
using ScottPlot;
using ScottPlot.Plottables;
using ScottPlot.Avalonia;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace GARVARIA.UI.Views.ToolsMenu
{
    /// <summary>
    /// Represents a single selectable item in the chart customize panel.
    /// </summary>
    public class ToolbarCustomizeItem
    {
        public ToolbarCustomizeItem(string id, string title, string groupId)
        {
            Id = id;
            Title = title;
            GroupId = groupId;
        }

        public string Id { get; }
        public string Title { get; }
        public string GroupId { get; }

        /// <summary>
        /// Any control that renders the item through ToString shows its Title instead of the type
        /// name.
        /// </summary>
        public override string ToString() => Title;
    }
}
