using System.Collections.Generic;
using ScottPlot;
using ScottPlot.Avalonia;
using Color = ScottPlot.Color;

namespace GARVARIA.UI.Views.ToolWindow.Chart.Models;

/// <summary>
/// Base of the drawings of the ScottPlot chart: the plottable that shows it, any further parts
/// (labels, levels, markers), its two anchor points and its type and name.
/// </summary>
public class DrawingObject(IPlottable? plottable, string type, Color color)
{
    public IPlottable? Plottable { get; set; } = plottable;

    public List<IPlottable> AdditionalParts { get; set; } = [];

    public bool IsSelected { get; set; }

    public Coordinates StartPoint { get; set; }

    public Coordinates EndPoint { get; set; }

    public string Type { get; set; } = type;

    public string Name { get; set; } = type;

    public Color Color { get; set; } = color;

    /// <summary>
    /// Removes the drawing's plottable and all its parts from the plot.
    /// </summary>
    public virtual void Remove(AvaPlot avaPlot)
    {
        lock (avaPlot.Plot.Sync)
        {
            if (Plottable != null)
            {
                avaPlot.Plot.Remove(Plottable);
                Plottable = null;
            }

            foreach (var part in AdditionalParts)
            {
                avaPlot.Plot.Remove(part);
            }
            AdditionalParts.Clear();
        }
    }
}
