namespace GARVARIA.UI.Services;

/// <summary>
/// Hands each real bid/ask move that Market Watch applies on to whoever listens for ticks by
/// symbol name.
/// </summary>
public sealed class TickChannelService
{
    public static TickChannelService Instance { get; } = new();

    public event Action<string, double, double>? TickPublished;

    public void PublishTick(string symbolName, double bid, double ask)
    {
        if (string.IsNullOrEmpty(symbolName))
            return;
        TickPublished?.Invoke(symbolName, bid, ask);
    }
}
