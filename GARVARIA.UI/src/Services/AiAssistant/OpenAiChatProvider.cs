/*
 * Turns a system prompt and a conversation into one chat-completions request and returns the text
 * of the first reply choice. The constructor rejects a blank token and copies the model settings.
 * CompleteAsync puts the system message first, maps each turn to "user" or "assistant", posts the
 * JSON with a Bearer header set per request, and throws with the status and a trimmed body on
 * failure. A reply with no content comes back as an empty string.
 */
using System.Linq;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace GARVARIA.UI.Services.AiAssistant;

/// <summary>
/// OpenAI chat-completions provider. Sends the full conversation, returns assistant text.
/// </summary>
internal sealed class OpenAiChatProvider : IAiChatProvider
{
    private const string DefaultBaseUrl = "https://api.openai.com";
    private readonly string _model;
    private readonly double _temperature;
    private readonly int _maxTokens;
    private readonly string _token;
    private readonly HttpClient _http;

    public OpenAiChatProvider(AiSettings settings, string token)
    {
        // A null, empty or whitespace token throws before any field is set, so no provider exists
        // without credentials.
        if (string.IsNullOrWhiteSpace(token))
        {
            throw new InvalidOperationException("AI token is missing.");
        }
        _token = token;
        _model = settings.Model;
        _temperature = settings.Temperature;
        _maxTokens = settings.MaxOutputTokens;
        // One shared, pooled HttpClient per provider — see AiHttpClientFactory.
        _http = AiHttpClientFactory.Get(DefaultBaseUrl);
    }

    public async Task<string> CompleteAsync(string systemPrompt,
        IReadOnlyList<AiChatTurn> conversation, CancellationToken ct)
    {
        // The capacity is one more than the turn count to hold the system message, which must stay
        // at index 0 ahead of every turn.
        var messages = new List<OpenAiMessage>(conversation.Count + 1)
        {
            new() { Role = "system", Content = systemPrompt },
        };
        foreach (AiChatTurn t in conversation)
        {
            messages.Add(new OpenAiMessage
            {
                Role = t.Role == AiChatRole.User ? "user" : "assistant",
                Content = t.Text ?? string.Empty,
            });
        }

        var request = new OpenAiRequest
        {
            Model = _model,
            Messages = messages,
            MaxTokens = _maxTokens,
            Temperature = _temperature,
        };

        using var req = new HttpRequestMessage(HttpMethod.Post, "/v1/chat/completions");
        req.Content = JsonContent.Create(request, options: JsonOpts);
        // Per-request Authorization — the shared client serves multiple providers.
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _token);

        using HttpResponseMessage resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            // The error body is read only on failure, and Excerpt trims it so the exception
            // carries the provider's explanation without growing unbounded.
            string body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            throw new InvalidOperationException($"AI provider returned {(int)resp.StatusCode} {resp.ReasonPhrase}. {Excerpt(body)}");
        }

        OpenAiResponse? parsed = await resp.Content.ReadFromJsonAsync<OpenAiResponse>(JsonOpts, ct).ConfigureAwait(false);
        // Only the first choice is used; missing choices, message or content yields an empty
        // string rather than an exception.
        string? content = parsed?.Choices?.FirstOrDefault()?.Message?.Content;
        return content ?? string.Empty;
    }

    private static string Excerpt(string? s)
    {
        if (string.IsNullOrEmpty(s)) return string.Empty;
        // A 500-character body becomes its first 240 characters plus an ellipsis, while shorter
        // bodies pass through unchanged.
        return s.Length > 240 ? s[..240] + "…" : s;
    }

    private static readonly System.Text.Json.JsonSerializerOptions JsonOpts = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private sealed class OpenAiRequest
    {
        [JsonPropertyName("model")] public string Model { get; set; } = "";
        [JsonPropertyName("messages")] public List<OpenAiMessage> Messages { get; set; } = new();
        [JsonPropertyName("max_tokens")] public int MaxTokens { get; set; }
        [JsonPropertyName("temperature")] public double Temperature { get; set; }
    }

    private sealed class OpenAiMessage
    {
        [JsonPropertyName("role")] public string Role { get; set; } = "";
        [JsonPropertyName("content")] public string Content { get; set; } = "";
    }

    /// <summary>
    /// Only the path down to the message content is modelled; other response fields are ignored on
    /// deserialisation.
    /// </summary>
    private sealed class OpenAiResponse
    {
        [JsonPropertyName("choices")] public List<OpenAiChoice>? Choices { get; set; }
    }

    private sealed class OpenAiChoice
    {
        [JsonPropertyName("message")] public OpenAiMessage? Message { get; set; }
    }
}
