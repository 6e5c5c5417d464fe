namespace GARVARIA.Application.Services;

/// <summary>
/// Resolved by the chart controllers and kept; they call nothing on it yet.
/// </summary>
public class BackgroundIndicatorService
{
}
