using System;
using System.Net.Http;
using System.Net.WebSockets;
using BriveTra.Infrastructure.Http.Configuration;
using BriveTra.Infrastructure.WebSocket.Configuration;

namespace BriveTra.Client.TradeClient
{
    /// <summary>
    /// Fluent builder for creating and configuring trade client instances
    /// </summary>
    public class ClientBuilder
    {
        private string _baseUrl;
        private string _webSocketBaseUrl = string.Empty;
        private TimeSpan _httpTimeout = TimeSpan.FromSeconds(30);
        private int _maxRetryAttempts = 3;
        private TimeSpan _retryDelay = TimeSpan.FromSeconds(1);
        private bool _enableLogging = true;
        private bool _autoReconnectWebSockets = true;

        /// <summary>
        /// Sets the base URL for API requests
        /// </summary>
        /// <param name="baseUrl">Base URL</param>
        public ClientBuilder WithBaseUrl(string baseUrl)
        {
            _baseUrl = baseUrl ?? throw new ArgumentNullException(nameof(baseUrl));
            // This always overwrites any websocket URL set earlier, so WithWebSocketBaseUrl must
            // be called after WithBaseUrl or its value is lost.
            _webSocketBaseUrl = BuildWebSocketBaseUrl(baseUrl);
            return this;
        }

        /// <summary>
        /// Sets an explicit websocket base URL
        /// </summary>
        /// <param name="webSocketBaseUrl">WebSocket base URL</param>
        public ClientBuilder WithWebSocketBaseUrl(string webSocketBaseUrl)
        {
            _webSocketBaseUrl = BuildWebSocketBaseUrl(webSocketBaseUrl);
            return this;
        }

        /// <summary>
        /// Sets the HTTP request timeout
        /// </summary>
        /// <param name="timeout">Timeout duration</param>
        public ClientBuilder WithHttpTimeout(TimeSpan timeout)
        {
            if (timeout <= TimeSpan.Zero)
                throw new ArgumentException("Timeout must be greater than zero", nameof(timeout));
            _httpTimeout = timeout;
            return this;
        }

        /// <summary>
        /// Sets retry policy for failed requests
        /// </summary>
        /// <param name="maxAttempts">Maximum number of retry attempts</param>
        /// <param name="retryDelay">Delay between retries</param>
        public ClientBuilder WithRetryPolicy(int maxAttempts, TimeSpan retryDelay)
        {
            // Zero is allowed for both the attempt count and the delay.
            if (maxAttempts < 0)
                throw new ArgumentException("Max attempts cannot be negative", nameof(maxAttempts));
            if (retryDelay < TimeSpan.Zero)
                throw new ArgumentException("Retry delay cannot be negative", nameof(retryDelay));

            _maxRetryAttempts = maxAttempts;
            _retryDelay = retryDelay;
            return this;
        }

        /// <summary>
        /// Enables or disables logging
        /// </summary>
        /// <param name="enableLogging">True to enable logging</param>
        public ClientBuilder WithLogging(bool enableLogging)
        {
            _enableLogging = enableLogging;
            return this;
        }

        /// <summary>
        /// Enables or disables automatic WebSocket reconnection
        /// </summary>
        /// <param name="autoReconnect">True to enable auto-reconnection</param>
        public ClientBuilder WithAutoReconnect(bool autoReconnect)
        {
            _autoReconnectWebSockets = autoReconnect;
            return this;
        }

        /// <summary>
        /// Builds and returns a configured BriveTraClient instance
        /// </summary>
        /// <returns>Configured trade client</returns>
        public BriveTraClient Build()
        {
            // If no URL was set, this is empty and the stream address becomes the relative
            // "/ws/stream=events".
            var effectiveWebSocketBaseUrl = _webSocketBaseUrl.TrimEnd('/');

            // WithBaseUrl must be called before Build; otherwise _baseUrl is null and TrimEnd
            // throws.
            var httpConfig = new HttpConfig
            {
                BaseUrl = _baseUrl.TrimEnd('/'),
                Timeout = _httpTimeout,
                MaxRetryAttempts = _maxRetryAttempts,
                RetryDelay = _retryDelay,
                EnableLogging = _enableLogging,
                DefaultHeaders = new System.Collections.Generic.Dictionary<string, string>
                {
                    { "Accept", "application/json" },
                    { "Content-Type", "application/json" },
                }
            };

            var wsConfig = WebSocketConfig.Create($"{effectiveWebSocketBaseUrl}/ws/stream=events", null);
            wsConfig.AutoReconnect = _autoReconnectWebSockets;
            wsConfig.EnableLogging = _enableLogging;

            return new BriveTraClient(httpConfig, wsConfig);
        }

        /// <summary>
        /// Creates a default builder with default configuration
        /// </summary>
        public static ClientBuilder CreateDefault()
        {
            return new ClientBuilder();
        }

        /// <summary>
        /// Creates a builder configured for production
        /// </summary>
        /// <param name="baseUrl">API base URL</param>
        /// <param name="apiKey">API key</param>
        public static ClientBuilder Create(string baseUrl, string apiKey)
        {
            return new ClientBuilder().WithBaseUrl(baseUrl);
        }

        /// <summary>
        /// Creates a builder configured for production with explicit websocket URL
        /// </summary>
        /// <param name="baseUrl">API base URL</param>
        /// <param name="apiKey">API key</param>
        /// <param name="webSocketBaseUrl">WebSocket base URL</param>
        public static ClientBuilder Create(string baseUrl, string apiKey, string webSocketBaseUrl)
        {
            return new ClientBuilder()
                .WithBaseUrl(baseUrl)
                .WithWebSocketBaseUrl(webSocketBaseUrl);
        }

        private static string BuildWebSocketBaseUrl(string baseUrl)
        {
            if (Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri))
            {
                // Only http and https are mapped; any other scheme, such as an explicit wss, is
                // kept as given.
                var scheme = uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase) ? "wss" :
                             uri.Scheme.Equals("http", StringComparison.OrdinalIgnoreCase) ? "ws" : uri.Scheme;

                // The query and fragment are dropped so that Build can append the stream path
                // directly.
                var builder = new UriBuilder(uri)
                {
                    Scheme = scheme,
                    Query = string.Empty,
                    Fragment = string.Empty
                };

                builder.Path = NormalizeWebSocketPath(builder.Path);

                // An empty path makes Uri add a trailing "/", which is removed here so Build does
                // not produce a double slash.
                return builder.Uri.ToString().TrimEnd('/');
            }

            // Relative or unparseable input falls back to plain text replacement. This is
            // case-sensitive and keeps any path, including "/api".
            return baseUrl
                .Replace("http://", "ws://")
                .Replace("https://", "wss://");
        }

        private static string NormalizeWebSocketPath(string path)
        {
            // A whitespace or empty path maps to the host root.
            if (string.IsNullOrWhiteSpace(path))
            {
                return string.Empty;
            }

            // Trailing slashes are trimmed first so that "/api/" is also matched as "/api".
            var normalized = path.TrimEnd('/');
            if (normalized.EndsWith("/api", StringComparison.OrdinalIgnoreCase))
            {
                // Drops the four characters of "/api", so "/v1/api" becomes "/v1". The websocket
                // stream sits beside the API path, not under it.
                normalized = normalized[..^4];
            }

            return normalized;
        }
    }
}
