namespace GARVARIA.Domain.Models.Indicators;

/// <summary>
/// Interface for rendering indicators on chart
/// Uses object type for chart context to maintain UI independence
/// </summary>
public interface IIndicatorRenderer
{
    /// <summary>
    /// Render indicator series on the chart
    /// </summary>
    /// <param name="instance">The indicator instance with calculated values</param>
    /// <param name="definition">The indicator definition</param>
    /// <param name="chartContext">Platform-specific chart context (cast to appropriate type in implementation)</param>
    void Render(IndicatorInstance instance, IndicatorDefinition definition, object chartContext);

    /// <summary>
    /// Clear indicator from chart
    /// </summary>
    void Clear(Guid instanceId);

    /// <summary>
    /// Clear all indicators from chart
    /// </summary>
    void ClearAll(object chartContext);

    /// <summary>
    /// Update indicator visibility
    /// </summary>
    void UpdateVisibility(Guid instanceId, bool isVisible);

    /// <summary>
    /// Render again every indicator already rendered onto the chart
    /// </summary>
    void RenderAll(object chartContext);
}
