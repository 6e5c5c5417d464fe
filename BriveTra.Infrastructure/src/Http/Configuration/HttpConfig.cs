namespace BriveTra.Infrastructure.Http.Configuration;

using System;
using System.Collections.Generic;

/// <summary>
/// Configuration for HTTP client
/// </summary>
public sealed class HttpConfig
{
    /// <summary>
    /// Gets or sets a value indicating whether sensitive operation logging is enabled. When false, TradeOpen/TradeClose bodies and related business-sensitive details are omitted from logs.
    /// </summary>
    public bool EnableSensitiveLogging { get; set; }

    /// <summary>
    /// Base URL for API endpoints (e.g., "https://api.broker.example")
    /// </summary>
    public string BaseUrl { get; set; } = string.Empty;

    /// <summary>
    /// Timeout for individual requests (default: 30 seconds)
    /// </summary>
    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Maximum number of retry attempts (default: 3)
    /// </summary>
    public int MaxRetryAttempts { get; set; } = 3;

    /// <summary>
    /// Initial delay before first retry (default: 1 second)
    /// </summary>
    public TimeSpan RetryDelay { get; set; } = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Maximum delay between retries (default: 30 seconds)
    /// </summary>
    public TimeSpan MaxRetryDelay { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Whether to enable logging of HTTP requests/responses (default: true)
    /// </summary>
    public bool EnableLogging { get; set; } = true;

    /// <summary>
    /// Maximum logged body length in characters (default: 2048)
    /// </summary>
    public int MaxLoggedBodyLength { get; set; } = 2048;

    /// <summary>
    /// Default headers to include in all requests
    /// </summary>
    public Dictionary<string, string> DefaultHeaders { get; set; } = new();

    /// <summary>
    /// Creates a default configuration
    /// </summary>
    public static HttpConfig CreateDefault(string baseUrl)
    {
        // A trailing slash is removed so relative paths can be joined with a single slash.
        return new HttpConfig
        {
            BaseUrl = baseUrl.TrimEnd('/'),
            Timeout = TimeSpan.FromSeconds(30),
            MaxRetryAttempts = 3,
            RetryDelay = TimeSpan.FromSeconds(1),
            MaxRetryDelay = TimeSpan.FromSeconds(30),
            EnableLogging = true,
            EnableSensitiveLogging = false,
            MaxLoggedBodyLength = 2048,
            DefaultHeaders = new Dictionary<string, string>
            {
                { "Accept", "application/json" },
                { "Content-Type", "application/json" }
            }
        };
    }

    /// <summary>
    /// Validates the configuration
    /// </summary>
    public void Validate()
    {
        // Defaults from CreateDefault pass all of these checks when the base URL is not blank.
        if (string.IsNullOrWhiteSpace(BaseUrl))
            throw new InvalidOperationException("BaseUrl cannot be empty");

        if (Timeout <= TimeSpan.Zero)
            throw new InvalidOperationException("Timeout must be greater than zero");

        // Zero passes this check; in RetryHandler it still allows one call through the response
        // overload, but no call through the typed overload.
        if (MaxRetryAttempts < 0)
            throw new InvalidOperationException("MaxRetryAttempts cannot be negative");

        // A zero retry delay is allowed, whereas the maximum delay must be positive.
        if (RetryDelay < TimeSpan.Zero)
            throw new InvalidOperationException("RetryDelay cannot be negative");

        if (MaxRetryDelay <= TimeSpan.Zero)
            throw new InvalidOperationException("MaxRetryDelay must be greater than zero");

        if (MaxLoggedBodyLength < 0)
            throw new InvalidOperationException("MaxLoggedBodyLength cannot be negative");
    }
}
