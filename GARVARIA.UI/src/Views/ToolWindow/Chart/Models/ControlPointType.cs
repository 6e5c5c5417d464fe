using ScottPlot;
using ScottPlot.Plottables;

namespace GARVARIA.UI.Views.ToolWindow.Chart.Models;

/// <summary>
/// Defines the type of control point
/// </summary>
public enum ControlPointType
{
    /// <summary>
    /// None is first, so a new or default control point is never grabbed.
    /// </summary>
    None,   // No interaction
    Start,  // Start point
    End,    // End point / Line definition
    Middle, // Midpoint (for text, etc)
    /// <summary>
    /// The Custom points take their meaning from the shape; the same member can stand for an angle,
    /// a width or a value.
    /// </summary>
    Custom1, // Angle 1 / Width / Value
    Custom2, // Angle 2 / Height
    Custom3  // Value (for channel)
}
