namespace GARVARIA.UI.Views.ToolWindow
{
    /// <summary>
    /// Defines the types of position lines that can be drawn on the chart
    /// </summary>
    public enum PositionLineType
    {
        /// <summary>
        /// Entry price
        /// </summary>
        EntryPrice = 0,

        /// <summary>
        /// Stop Loss level
        /// </summary>
        StopLoss = 1,

        /// <summary>
        /// Take Profit level
        /// </summary>
        TakeProfit = 2
    }
}

namespace GARVARIA.UI.Views.ToolWindow.Chart.Models
{
    /// <summary>
    /// Defines the types of position lines that can be drawn on the chart
    /// </summary>
    public enum PositionLineType
    {
        /// <summary>
        /// Entry price
        /// </summary>
        EntryPrice = 0,

        /// <summary>
        /// Stop Loss level
        /// </summary>
        StopLoss = 1,

        /// <summary>
        /// Take Profit level
        /// </summary>
        TakeProfit = 2
    }
}
