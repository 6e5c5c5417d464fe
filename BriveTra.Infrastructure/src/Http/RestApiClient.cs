/*
 * Every public verb method funnels into SendAsync, which builds the URL, serializes the body once
 * and runs the retry loop, then returns status plus raw text. The plain methods pass that result
 * to EnsureSuccess and ReadBody; the WithStatus methods wrap it with ToTypedResult and never throw
 * on a bad status. The token field is the state shared across calls: SetAuthToken or
 * ClearAuthToken may run at any time, and each attempt reads whatever is current. After Dispose,
 * any call throws ObjectDisposedException.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using BriveTra.Core.Interfaces.Connections;
using BriveTra.Core.Models.Common.Responses;
using BriveTra.Infrastructure.Http.Configuration;
using BriveTra.Infrastructure.Http.Handlers;
using BriveTra.Infrastructure.Logging;
using BriveTra.Infrastructure.Network;
using BriveTra.Infrastructure.Serialization;

namespace BriveTra.Infrastructure.Http;

/// <summary>
/// JSON REST client over one HttpClient. Requests go through the network kill switch and the
/// retry policy of the <see cref="HttpConfig"/>; the bearer token set by SetAuthToken rides on
/// every later request. Bodies are written and read with the shared serializer options (read
/// case-insensitively).
/// The plain forms throw an HttpRequestException carrying the status code on a non-2xx answer;
/// the WithStatus forms return the status and the raw body instead.
/// </summary>
public sealed class RestApiClient : IRestApiClient, IDisposable
{
    #region Fields
    private readonly HttpConfig _config;
    private readonly HttpClient _httpClient;
    private readonly FileLogger _logger;
    private readonly RetryHandler _retryHandler;
    private readonly JsonSerializer _serializer;
    /// <summary>
    /// Volatile because it is written by SetAuthToken and ClearAuthToken and read inside the retry
    /// delegate, so a token changed during retries reaches the next attempt.
    /// </summary>
    private volatile string? _authToken;
    /// <summary>
    /// Set only by Dispose; SendAsync checks it when a call starts, not during a call already in
    /// flight.
    /// </summary>
    private bool _disposed;
    #endregion

    #region Constructor
    public RestApiClient(HttpConfig config)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        // Validate runs before the logger, retry handler and HttpClient are built, so a bad config
        // throws before anything is created.
        _config.Validate();

        _logger = LogManager.Instance.GetLogger(nameof(RestApiClient));
        _serializer = JsonSerializer.Instance;
        _retryHandler = new RetryHandler(_config.MaxRetryAttempts, _config.RetryDelay, _config.MaxRetryDelay);
        // The kill-switch handler is the inner handler, so every attempt passes through it;
        // Timeout applies to each SendAsync, that is, to each attempt separately.
        _httpClient = new HttpClient(new KillSwitchHttpHandler()) { Timeout = _config.Timeout };
    }
    #endregion

    public string BaseUrl => _config.BaseUrl;

    #region Auth
    public void SetAuthToken(string token)
    {
        // An empty or whitespace token clears the field, so no Bearer header with a blank value is
        // sent.
        _authToken = string.IsNullOrWhiteSpace(token) ? null : token;
    }

    public void ClearAuthToken()
    {
        _authToken = null;
    }
    #endregion

    #region IRestApiClient
    public async Task<TResponse> GetAsync<TResponse>(string endpoint, CancellationToken cancellationToken = default, object? body = null)
    {
        var result = await SendAsync(HttpMethod.Get, endpoint, body, cancellationToken).ConfigureAwait(false);
        EnsureSuccess(result, HttpMethod.Get, endpoint);
        // The ! only silences the compiler: an empty body, such as a 204, still yields default
        // (null for reference types).
        return ReadBody<TResponse>(result.RawContent)!;
    }

    public async Task<ApiHttpResult<TResponse>> GetWithStatusAsync<TResponse>(string endpoint, CancellationToken cancellationToken = default, object? body = null)
    {
        var result = await SendAsync(HttpMethod.Get, endpoint, body, cancellationToken).ConfigureAwait(false);
        return ToTypedResult<TResponse>(result);
    }

    public async Task<TResponse> PostAsync<TRequest, TResponse>(string endpoint, TRequest request, CancellationToken cancellationToken = default)
    {
        var result = await SendAsync(HttpMethod.Post, endpoint, request, cancellationToken).ConfigureAwait(false);
        EnsureSuccess(result, HttpMethod.Post, endpoint);
        return ReadBody<TResponse>(result.RawContent)!;
    }

    public async Task<ApiHttpResult<TResponse>> PostWithStatusAsync<TRequest, TResponse>(string endpoint, TRequest request, CancellationToken cancellationToken = default)
    {
        var result = await SendAsync(HttpMethod.Post, endpoint, request, cancellationToken).ConfigureAwait(false);
        return ToTypedResult<TResponse>(result);
    }

    public async Task<string> PostRawAsync<TRequest>(string endpoint, TRequest request, CancellationToken cancellationToken = default)
    {
        var result = await SendAsync(HttpMethod.Post, endpoint, request, cancellationToken).ConfigureAwait(false);
        EnsureSuccess(result, HttpMethod.Post, endpoint);
        // The body is not deserialized; a null body comes back as an empty string.
        return result.RawContent ?? string.Empty;
    }

    /// <summary>
    /// Unlike GetWithStatusAsync and PostWithStatusAsync, Data here holds the raw body even when
    /// the status is an error.
    /// </summary>
    public Task<ApiHttpResult<string>> PostRawWithStatusAsync<TRequest>(string endpoint, TRequest request, CancellationToken cancellationToken = default)
    {
        return SendAsync(HttpMethod.Post, endpoint, request, cancellationToken);
    }

    public async Task<TResponse> PutAsync<TRequest, TResponse>(string endpoint, TRequest request, CancellationToken cancellationToken = default)
    {
        var result = await SendAsync(HttpMethod.Put, endpoint, request, cancellationToken).ConfigureAwait(false);
        EnsureSuccess(result, HttpMethod.Put, endpoint);
        return ReadBody<TResponse>(result.RawContent)!;
    }

    public async Task<TResponse> DeleteAsync<TResponse>(string endpoint, object? body = null, CancellationToken cancellationToken = default)
    {
        var result = await SendAsync(HttpMethod.Delete, endpoint, body, cancellationToken).ConfigureAwait(false);
        EnsureSuccess(result, HttpMethod.Delete, endpoint);
        return ReadBody<TResponse>(result.RawContent)!;
    }
    #endregion

    public void Dispose()
    {
        // A second Dispose does nothing.
        if (_disposed)
            return;

        _disposed = true;
        _httpClient.Dispose();
    }

    #region Private Methods
    /// <summary>
    /// Sends one call (with the configured retries) and returns its status and raw body; Data
    /// holds the raw body too. A null body sends no content.
    /// </summary>
    private async Task<ApiHttpResult<string>> SendAsync<TBody>(HttpMethod method, string endpoint, TBody body, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        var url = BuildUrl(endpoint);
        // Serialized once, before the retry loop, so every attempt sends the same text.
        var payload = body is null ? null : _serializer.Serialize(body);

        if (_config.EnableLogging)
            _logger.Debug($"{method} {url}{FormatBodyForLog(" body=", payload)}");

        // The timing spans all attempts and retry delays, so the logged time is the total for the
        // call.
        var stopwatch = Stopwatch.StartNew();
        // The retry handler calls this delegate once per attempt, so each attempt gets a fresh
        // request message.
        using var response = await _retryHandler.ExecuteWithRetryAsync(() =>
        {
            var request = new HttpRequestMessage(method, url);
            // A header that belongs on content, such as Content-Type, is refused by request
            // headers and silently dropped.
            foreach (var header in _config.DefaultHeaders)
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);

            // Copied to a local so the null check and the header use the same value even if the
            // token is cleared in between.
            var token = _authToken;
            if (token != null)
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            if (payload != null)
                request.Content = new StringContent(payload, Encoding.UTF8, "application/json");

            return _httpClient.SendAsync(request, cancellationToken);
        }, cancellationToken).ConfigureAwait(false);

        // Read whatever the status, so the server's error body reaches EnsureSuccess and the
        // WithStatus results.
        var raw = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        if (_config.EnableLogging)
        {
            var line = $"{method} {url} -> {(int)response.StatusCode} ({response.StatusCode}) in {stopwatch.ElapsedMilliseconds} ms{FormatBodyForLog(" response=", raw)}";
            if (response.IsSuccessStatusCode)
                _logger.Debug(line);
            else
                _logger.Warning(line);
        }

        return new ApiHttpResult<string>
        {
            IsSuccessStatusCode = response.IsSuccessStatusCode,
            StatusCode = response.StatusCode,
            RawContent = raw,
            Data = raw
        };
    }

    private string BuildUrl(string endpoint)
    {
        // The scheme check matters because a rooted path like /api/x can parse as an absolute file
        // URI on some platforms; only http or https URLs bypass BaseUrl.
        if (Uri.TryCreate(endpoint, UriKind.Absolute, out var absolute) &&
            (absolute.Scheme == Uri.UriSchemeHttp || absolute.Scheme == Uri.UriSchemeHttps))
            return endpoint;

        return endpoint.StartsWith('/') ? _config.BaseUrl + endpoint : _config.BaseUrl + "/" + endpoint;
    }

    private ApiHttpResult<T> ToTypedResult<T>(ApiHttpResult<string> result)
    {
        return new ApiHttpResult<T>
        {
            IsSuccessStatusCode = result.IsSuccessStatusCode,
            StatusCode = result.StatusCode,
            RawContent = result.RawContent,
            // An error body is not the expected type, so Data is read only on success.
            Data = result.IsSuccessStatusCode ? ReadBody<T>(result.RawContent) : default
        };
    }

    /// <summary>
    /// An empty body (e.g. 204) gives default. A string result accepts a JSON string or plain text.
    /// </summary>
    private T? ReadBody<T>(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return default;

        // For a string result, the raw text OK is returned as is, while "OK" with quotes is
        // deserialized to OK.
        if (typeof(T) == typeof(string) && !raw.TrimStart().StartsWith('"'))
            return (T)(object)raw;

        return _serializer.Deserialize<T>(raw);
    }

    private static void EnsureSuccess(ApiHttpResult<string> result, HttpMethod method, string endpoint)
    {
        if (result.IsSuccessStatusCode)
            return;

        var serverMessage = ReadErrorMessage(result.RawContent);
        var message = $"{method} {endpoint} failed with HTTP {(int)result.StatusCode} ({result.StatusCode})" +
                      (string.IsNullOrEmpty(serverMessage) ? "." : $": {serverMessage}");
        // The status code is carried in the exception so callers can branch on it.
        throw new HttpRequestException(message, null, result.StatusCode);
    }

    /// <summary>
    /// Reads the server's { code, message } error body; a short plain-text body is used as is.
    /// </summary>
    private static string? ReadErrorMessage(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;

        var trimmed = raw.Trim();
        if (trimmed.StartsWith('{'))
        {
            var error = JsonSerializer.Instance.Deserialize<ServerError>(trimmed);
            if (error != null && (!string.IsNullOrWhiteSpace(error.Message) || !string.IsNullOrWhiteSpace(error.Code)))
                return string.IsNullOrWhiteSpace(error.Code) ? error.Message : $"[{error.Code}] {error.Message}";
        }

        // A JSON body without code or message also lands here. Up to 300 characters that do not
        // start with '<' (such as an HTML page) are used verbatim; otherwise the message ends with
        // a full stop.
        return trimmed.Length <= 300 && trimmed[0] != '<' ? trimmed : null;
    }

    /// <summary>
    /// Bodies are logged only with EnableSensitiveLogging, cut at MaxLoggedBodyLength.
    /// </summary>
    private string FormatBodyForLog(string label, string? body)
    {
        if (!_config.EnableSensitiveLogging || string.IsNullOrEmpty(body))
            return string.Empty;

        // With MaxLoggedBodyLength 5, the body abcdefgh is logged as abcde...
        return label + (body.Length <= _config.MaxLoggedBodyLength
            ? body
            : body[.._config.MaxLoggedBodyLength] + "...");
    }

    /// <summary>
    /// Read through the shared case-insensitive options, so the server's code and message keys fill
    /// these properties.
    /// </summary>
    private sealed class ServerError
    {
        public string? Code { get; set; }
        public string? Message { get; set; }
    }
    #endregion
}
