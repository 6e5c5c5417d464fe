using Avalonia.Controls;
using System;

namespace GARVARIA.UI.Windows
{
    /// <summary>
    /// Provides data for the event that is raised when a floating chart window
    /// requests to be re-integrated into the docking layout.
    /// </summary>
    public partial class DockBackEventArgs : EventArgs
    {
        public DockBackEventArgs(Control content, string title, string chartId)
        {
            Content = content;
            Title = title;
            ChartId = chartId;
        }

        public Control Content { get; }
        public string Title { get; }
        public string ChartId { get; }
    }
}
