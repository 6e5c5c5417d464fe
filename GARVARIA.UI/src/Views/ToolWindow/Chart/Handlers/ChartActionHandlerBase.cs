using ScottPlot;
using ScottPlot.Avalonia;

namespace GARVARIA.UI.Views.ToolWindow.Chart.Handlers
{
    /// <summary>
    /// Base class for chart action handlers.
    /// </summary>
    public abstract class ChartActionHandlerBase : IChartActionHandler
    {
        /// <summary>
        /// Used by derived handlers to report chart state changes, such as a finished drawing.
        /// </summary>
        protected readonly IChartToolbarBridge Bridge;

        protected ChartActionHandlerBase(IChartToolbarBridge bridge)
        {
            Bridge = bridge;
        }

        /// <summary>
        /// This stays null in the base class. Derived handlers may override it.
        /// </summary>
        public virtual List<Coordinates> PreviewPoints { get; set; } = null;

        /// <summary>
        /// Indicates whether this handler is currently active and handling interactions.
        /// </summary>
        public bool IsActive { get; protected set; } = false;

        /// <summary>
        /// Called when the handler becomes active.
        /// </summary>
        public virtual void Activate()
        {
            IsActive = true;
        }

        /// <summary>
        /// Called when the handler becomes inactive.
        /// </summary>
        public virtual void Deactivate()
        {
            IsActive = false;
        }

        /// <summary>
        /// Called when the handler should reset its state.
        /// </summary>
        public virtual void Reset()
        {
            Deactivate();
        }

        // Common helper methods
        protected void RefreshPlot(AvaPlot avaPlot)
        {
            avaPlot?.Refresh();
        }

        // Abstract methods that must be implemented by derived classes
        public abstract bool OnPointerPressed(Coordinates coords, AvaPlot avaPlot);
        public abstract bool OnPointerMoved(Coordinates coords, AvaPlot avaPlot);
        public abstract bool OnPointerReleased(Coordinates coords, AvaPlot avaPlot);
    }
}
