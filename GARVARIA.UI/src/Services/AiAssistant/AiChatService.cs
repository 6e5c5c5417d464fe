/*
 * Sends a chat conversation to the configured AI provider, together with a system prompt built
 * from a chart snapshot, and wraps the outcome in an AiChatReply. Each AskAsync reads the token
 * from AiTokenVault, loads AiSettings fresh, picks a provider and awaits CompleteAsync. Exceptions
 * other than cancellation become error replies instead of propagating. AiSettings holds the
 * provider, model and limits, which Sanitize clamps and checks when they are loaded and when they
 * are saved. AiHttpClientFactory hands out one cached HttpClient per base URL, and all of those
 * clients share a single handler.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;


namespace GARVARIA.UI.Services.AiAssistant
{
    /// <summary>
    /// Result of AskAsync. When IsError is true, Text holds the message to show instead of an
    /// answer.
    /// </summary>
    public sealed class AiChatReply
    {
        public string Text { get; init; } = string.Empty;
        public bool IsError { get; init; }
    }

    public sealed class AiChatService
    {
        /// <summary>
        /// Called once per AskAsync to describe the current chart; it may return null.
        /// </summary>
        private readonly Func<ChartAiSnapshot?> _snapshotProvider;

        public AiChatService(Func<ChartAiSnapshot?> snapshotProvider)
        {
            _snapshotProvider = snapshotProvider ?? throw new ArgumentNullException(nameof(snapshotProvider));
        }

        public bool IsConfigured => AiTokenVault.HasToken;

        public async Task<AiChatReply> AskAsync(
            IReadOnlyList<AiChatTurn> conversation,
            CancellationToken ct)
        {
            // The token is checked before settings are loaded or a provider is built, so a missing
            // token never leads to a request.
            var token = AiTokenVault.TryRead();
            if (string.IsNullOrWhiteSpace(token))
            {
                return new AiChatReply
                {
                    IsError = true,
                    Text = "AI token not configured. Click the settings (⚙) button to add yours."
                };
            }

            try
            {
                var settings = AiSettings.Load();
                // A snapshot provider that throws is treated like one that returned null, so a
                // chart error does not block the chat.
                var systemPrompt = AiSystemPrompt.Build(SafeCapture());

                // CustomProxy and any unlisted provider value both use AnthropicChatProvider; only
                // OpenAi has its own class.
                IAiChatProvider provider = settings.Provider switch
                {
                    AiProvider.OpenAi => new OpenAiChatProvider(settings, token),
                    AiProvider.CustomProxy => new AnthropicChatProvider(settings, token),
                    _ => new AnthropicChatProvider(settings, token),
                };

                var text = await provider
                    .CompleteAsync(systemPrompt, conversation, ct)
                    .ConfigureAwait(false);

                if (string.IsNullOrWhiteSpace(text))
                {
                    return new AiChatReply
                    {
                        IsError = true,
                        Text = "The AI returned an empty response. Please retry."
                    };
                }

                return new AiChatReply { Text = text };
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so the caller can tell an abort from a failure. Every
                // other exception becomes an error reply holding its message.
                throw;
            }
            catch (Exception ex)
            {
                return new AiChatReply { IsError = true, Text = ex.Message };
            }
        }

        private ChartAiSnapshot? SafeCapture()
        {
            try { return _snapshotProvider(); }
            catch { return null; }
        }

        /// <summary>
        /// Uses the settings and token passed in rather than the stored ones, so a token can be
        /// tried before it is saved. Any exception, cancellation included, yields ok false with the
        /// exception message. An empty reply still counts as success and reports "Connected.".
        /// </summary>
        public static async Task<(bool ok, string message)> TestTokenAsync(
            AiSettings settings,
            string token,
            CancellationToken ct)
        {
            try
            {
                IAiChatProvider provider = settings.Provider switch
                {
                    AiProvider.OpenAi => new OpenAiChatProvider(settings, token),
                    AiProvider.CustomProxy => new AnthropicChatProvider(settings, token),
                    _ => new AnthropicChatProvider(settings, token),
                };

                var testPrompt =
                    "You are a connection test responder. Reply with the single word OK.";
                var conversation = new[]
                {
                    new AiChatTurn(AiChatRole.User, "Are you online?"),
                };

                var reply = await provider.CompleteAsync(testPrompt, conversation, ct)
                                          .ConfigureAwait(false);
                return (true, string.IsNullOrWhiteSpace(reply) ? "Connected." : reply.Trim());
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }
    }

    internal static class AiHttpClientFactory
    {
        /// <summary>
        /// One handler serves every client: redirects are not followed, cookies are not stored, and
        /// gzip or deflate responses are unpacked.
        /// </summary>
        private static readonly Lazy<HttpClientHandler> SharedHandler = new(() => new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            AutomaticDecompression = System.Net.DecompressionMethods.GZip
                                   | System.Net.DecompressionMethods.Deflate,
        });

        private static readonly object _gate = new();
        /// <summary>
        /// Keyed by the exact base URL string, so two spellings of one address, such as with and
        /// without a trailing slash, get separate clients.
        /// </summary>
        private static readonly Dictionary<string, HttpClient> _cache
            = new(StringComparer.Ordinal);

        public static HttpClient Get(string baseUrl)
        {
            if (string.IsNullOrWhiteSpace(baseUrl))
                throw new ArgumentException("baseUrl required", nameof(baseUrl));

            lock (_gate)
            {
                if (_cache.TryGetValue(baseUrl, out var existing))
                    return existing;

                // Passing false keeps the shared handler alive when a client is disposed. A
                // relative or malformed URL throws here, before anything is cached. Each request
                // may take up to two minutes before it times out.
                var client = new HttpClient(SharedHandler.Value, false)
                {
                    BaseAddress = new Uri(baseUrl, UriKind.Absolute),
                    Timeout = TimeSpan.FromSeconds(120),
                };
                client.DefaultRequestHeaders.UserAgent.Clear();
                client.DefaultRequestHeaders.UserAgent.Add(
                    new System.Net.Http.Headers.ProductInfoHeaderValue(
                        "UnicornTrader-AiAssistant", "1.0"));
                client.DefaultRequestHeaders.Accept.Clear();
                client.DefaultRequestHeaders.Accept.Add(
                    new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue(
                        "application/json"));

                _cache[baseUrl] = client;
                return client;
            }
        }
    }

    public sealed class AiSettings
    {

        /// <summary>
        /// These defaults survive when the stored JSON omits a value, and as they are when nothing
        /// is stored.
        /// </summary>
        public string Model { get; set; } = "claude-sonnet-4-6";
        public double Temperature { get; set; } = 0.2;

        public int MaxOutputTokens { get; set; } = 1500;

        public static string DefaultModelFor(AiProvider provider) => provider switch
        {
            AiProvider.Anthropic => "claude-3-5-sonnet-20241022",
            AiProvider.OpenAi => "gpt-4o",
            AiProvider.CustomProxy => "claude-3-5-sonnet-20241022",
            _ => "claude-3-5-sonnet-20241022",
        };

        public static IReadOnlyList<string> AvailableModelsFor(AiProvider provider) => provider switch
        {
            AiProvider.Anthropic => new[]
            {
                "claude-3-5-sonnet-20241022",
                "claude-3-5-haiku-20241022",
                "claude-3-opus-20240229",
                "claude-3-haiku-20240307",
                "claude-sonnet-4-5-20250929",
                "claude-opus-4-1-20250805",
                "claude-haiku-4-5-20251001",
            },
            AiProvider.OpenAi => new[]
            {
                "gpt-4o",
                "gpt-4o-mini",
                "gpt-4-turbo",
                "gpt-4",
                "o1-preview",
                "o1-mini",
                "gpt-3.5-turbo"
            },
            AiProvider.CustomProxy => new[]
            {
                "claude-3-5-sonnet-20241022",
                "claude-3-5-haiku-20241022",
                "claude-3-opus-20240229",
                "claude-3-haiku-20240307",
                "claude-sonnet-4-5-20250929",
                "claude-opus-4-1-20250805",
                "claude-haiku-4-5-20251001",
            },
            _ => new[] { "claude-3-5-sonnet-20241022" }
        };

        public AiProvider Provider { get; set; }

        public string? CustomProxyBaseUrl { get; set; }

        public static AiSettings Load()
        {
            string raw = AiTokenVault.ReadSettingsRaw();

            // Empty storage and unreadable JSON both return a fresh instance without passing
            // through Sanitize.
            if (string.IsNullOrWhiteSpace(raw)) return new AiSettings();

            try
            {
                var loaded = System.Text.Json.JsonSerializer.Deserialize<AiSettings>(
                    raw,
                    new System.Text.Json.JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true,
                    });
                // Property matching ignores case, so "model" and "Model" in the stored JSON both
                // fill Model.
                return Sanitize(loaded ?? new AiSettings());
            }
            catch
            {
                return new AiSettings();
            }
        }

        public void Save()
        {
            // Sanitize changes this instance in place before it is written, so the caller sees the
            // clamped values afterwards.
            var json = System.Text.Json.JsonSerializer.Serialize(
                Sanitize(this),
                new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            AiTokenVault.WriteSettingsRaw(json);
        }

        private static AiSettings Sanitize(AiSettings s)
        {
            // Temperature is kept between 0 and 1 and MaxOutputTokens between 256 and 4096; for
            // example 1.5 becomes 1 and 100 becomes 256.
            if (s.Temperature < 0) s.Temperature = 0;
            if (s.Temperature > 1) s.Temperature = 1;
            if (s.MaxOutputTokens < 256) s.MaxOutputTokens = 256;
            if (s.MaxOutputTokens > 4096) s.MaxOutputTokens = 4096;
            if (string.IsNullOrWhiteSpace(s.Model)) s.Model = DefaultModelFor(s.Provider);

            // For providers other than CustomProxy, a model outside the listed names is replaced
            // by that provider's default. CustomProxy accepts any model name.
            if (s.Provider != AiProvider.CustomProxy &&
                !System.Linq.Enumerable.Contains(AvailableModelsFor(s.Provider), s.Model))
            {
                s.Model = DefaultModelFor(s.Provider);
            }

            // The proxy URL is kept only for CustomProxy, and only when it parses as an absolute
            // https address; anything else becomes null.
            if (s.Provider != AiProvider.CustomProxy)
            {
                s.CustomProxyBaseUrl = null;
            }
            else if (!string.IsNullOrWhiteSpace(s.CustomProxyBaseUrl))
            {
                if (!Uri.TryCreate(s.CustomProxyBaseUrl, UriKind.Absolute, out var u)
                    || u.Scheme != Uri.UriSchemeHttps)
                {
                    s.CustomProxyBaseUrl = null;
                }
            }

            return s;
        }
    }
}
