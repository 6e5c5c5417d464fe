/*
 * Sends one chat completion request to the Anthropic Messages endpoint and returns the reply text.
 * The constructor fixes the token, model, sampling settings and the HttpClient for the chosen base
 * URL. CompleteAsync then turns the conversation into role/content pairs, posts them with the
 * system prompt as a separate field, and joins the text blocks of the JSON answer. The private
 * request and response classes hold only the JSON fields this code writes or reads.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace GARVARIA.UI.Services.AiAssistant
{
    /// <summary>
    /// Native Messages API client for Anthropic Claude. Targets api.anthropic.com.
    /// Sends the bearer token as <c>x-api-key</c> per the Anthropic protocol.
    /// </summary>
    internal sealed class AnthropicChatProvider : IAiChatProvider
    {
        private const string DefaultBaseUrl = "https://api.anthropic.com";
        /// <summary>
        /// Sent on each request as the anthropic-version header.
        /// </summary>
        private const string ApiVersion = "2023-06-01";
        private readonly HttpClient _http;
        private readonly string _token;
        private readonly string _model;
        private readonly double _temperature;
        private readonly int _maxTokens;

        public AnthropicChatProvider(AiSettings settings, string token)
        {
            // Fails at construction, so a provider object cannot exist with a blank token.
            if (string.IsNullOrWhiteSpace(token))
                throw new InvalidOperationException("AI token is missing.");
            _token = token;
            _model = settings.Model;
            _temperature = settings.Temperature;
            _maxTokens = settings.MaxOutputTokens;
            // The custom proxy URL is used only when the provider is CustomProxy and the URL is
            // non-blank; otherwise the default host is used.
            var baseUrl = settings.Provider == AiProvider.CustomProxy &&
                          !string.IsNullOrWhiteSpace(settings.CustomProxyBaseUrl)
                ? settings.CustomProxyBaseUrl
                : DefaultBaseUrl;
            _http = AiHttpClientFactory.Get(baseUrl);
        }

        public async Task<string> CompleteAsync(
            string systemPrompt,
            IReadOnlyList<AiChatTurn> conversation,
            CancellationToken ct)
        {
            // Anthropic's Messages API requires user-first; drop leading non-user turns.
            var messages = new List<AnthropicMessage>(conversation.Count);
            foreach (var t in conversation)
            {
                // Leading non-user turns are skipped. Once a user turn has been added, every later
                // turn is kept, and any non-user role maps to "assistant". For example, [assistant
                // greeting, user Q, assistant A] becomes [user Q, assistant A].
                if (messages.Count == 0 && t.Role != AiChatRole.User) continue;
                messages.Add(new AnthropicMessage
                {
                    Role = t.Role == AiChatRole.User ? "user" : "assistant",
                    Content = t.Text ?? string.Empty,
                });
            }
            // Returns a prompt to the user without any network call when the conversation has no
            // user turn.
            if (messages.Count == 0) return "Please type a question about the chart.";

            var body = new AnthropicRequest
            {
                Model = _model,
                System = systemPrompt,
                Messages = messages,
                MaxTokens = _maxTokens,
                Temperature = _temperature,
            };

            // A relative URI, which HttpClient combines with the client's BaseAddress.
            using var req = new HttpRequestMessage(HttpMethod.Post, "/v1/messages")
            {
                Content = JsonContent.Create(body, options: JsonOpts),
            };
            // The key is set per request rather than on the client's default headers.
            req.Headers.Add("x-api-key", _token);
            req.Headers.Add("anthropic-version", ApiVersion);

            // ResponseHeadersRead returns once the headers arrive; the body is read afterwards, in
            // one of the two branches below.
            using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct)
                                        .ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                // The error body is read and shortened by Excerpt, then attached to the exception
                // together with the status code and reason.
                var raw = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                throw new InvalidOperationException(
                    $"AI provider returned {(int)resp.StatusCode} {resp.ReasonPhrase}. {Excerpt(raw)}");
            }

            var parsed = await resp.Content.ReadFromJsonAsync<AnthropicResponse>(JsonOpts, ct).ConfigureAwait(false);
            // A missing or empty content array yields an empty string rather than an error.
            if (parsed?.Content is null || parsed.Content.Count == 0) return string.Empty;

            var sb = new StringBuilder();
            foreach (var block in parsed.Content)
            {
                // Only "text" blocks with non-empty text are kept, joined by a newline; other
                // block types are ignored.
                if (block.Type == "text" && !string.IsNullOrEmpty(block.Text))
                {
                    if (sb.Length > 0) sb.AppendLine();
                    sb.Append(block.Text);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Bodies of up to 240 characters pass through unchanged; a 300-character body becomes its
        /// first 240 characters plus "…".
        /// </summary>
        private static string Excerpt(string s)
            => string.IsNullOrEmpty(s) ? string.Empty : (s.Length <= 240 ? s : s[..240] + "…");

        /// <summary>
        /// Shared by serialization and deserialization. Null properties are left out of the
        /// request, and the explicit JsonPropertyName attributes take precedence over the
        /// snake_case policy.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new()
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        };

        private sealed class AnthropicRequest
        {
            [JsonPropertyName("model")] public string Model { get; set; } = "";
            [JsonPropertyName("system")] public string System { get; set; } = "";
            [JsonPropertyName("messages")] public List<AnthropicMessage> Messages { get; set; } = new();
            [JsonPropertyName("max_tokens")] public int MaxTokens { get; set; }
            [JsonPropertyName("temperature")] public double Temperature { get; set; }
        }
        private sealed class AnthropicMessage
        {
            [JsonPropertyName("role")] public string Role { get; set; } = "";
            [JsonPropertyName("content")] public string Content { get; set; } = "";
        }
        private sealed class AnthropicResponse
        {
            [JsonPropertyName("content")] public List<AnthropicContentBlock>? Content { get; set; }
        }
        private sealed class AnthropicContentBlock
        {
            [JsonPropertyName("type")] public string Type { get; set; } = "";
            [JsonPropertyName("text")] public string? Text { get; set; }
        }
    }
}
