namespace BriveTra.Infrastructure.WebSocket.Configuration;

/// <summary>
/// Settings of one WebSocket connection.
/// </summary>
public sealed class WebSocketConfig
{
    /// <summary>
    /// Full ws:// or wss:// address of the stream.
    /// </summary>
    public string Url { get; set; } = string.Empty;

    /// <summary>
    /// Bearer token sent on connect; WebSocketClient.SetAuthToken replaces it.
    /// </summary>
    public string? AuthToken { get; set; }

    /// <summary>
    /// Reconnect by itself after the connection drops (default: true).
    /// </summary>
    public bool AutoReconnect { get; set; } = true;

    /// <summary>
    /// Log connects, drops and reconnects (default: true).
    /// </summary>
    public bool EnableLogging { get; set; } = true;

    /// <summary>
    /// First wait before a reconnect; it doubles after each failure up to MaxReconnectDelay.
    /// </summary>
    public TimeSpan ReconnectDelay { get; set; } = TimeSpan.FromSeconds(1);

    public TimeSpan MaxReconnectDelay { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Ping interval that keeps idle connections open.
    /// </summary>
    public TimeSpan KeepAliveInterval { get; set; } = TimeSpan.FromSeconds(30);

    public static WebSocketConfig Create(string url, string? token)
    {
        return new WebSocketConfig
        {
            Url = url,
            AuthToken = token
        };
    }
}
