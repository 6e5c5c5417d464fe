/*
 * Declares the HTTP client used against the REST endpoints. It offers typed GET, POST, PUT and
 * DELETE calls, raw-string POSTs, and variants that return an ApiHttpResult wrapper instead of a
 * bare value. It also holds an auth token that is set or cleared on the client between calls.
 */
using BriveTra.Core.Models.Common.Responses;

namespace BriveTra.Core.Interfaces.Connections
{
    /// <summary>
    /// REST API client interface for HTTP/HTTPS requests.
    /// </summary>
    public interface IRestApiClient
    {
        string BaseUrl { get; }

        /// <summary>
        /// GET accepts an optional body object, which ordinary HTTP GET requests do not carry.
        /// </summary>
        System.Threading.Tasks.Task<TResponse> GetAsync<TResponse>(
            string endpoint,
            System.Threading.CancellationToken cancellationToken = default,
            object? body = null);

        System.Threading.Tasks.Task<ApiHttpResult<TResponse>> GetWithStatusAsync<TResponse>(
            string endpoint,
            System.Threading.CancellationToken cancellationToken = default,
            object? body = null);

        System.Threading.Tasks.Task<TResponse> PostAsync<TRequest, TResponse>(
            string endpoint,
            TRequest request,
            System.Threading.CancellationToken cancellationToken = default);

        System.Threading.Tasks.Task<ApiHttpResult<TResponse>> PostWithStatusAsync<TRequest, TResponse>(
            string endpoint,
            TRequest request,
            System.Threading.CancellationToken cancellationToken = default);

        /// <summary>
        /// The Raw variants return the response body as a string and leave parsing to the caller.
        /// </summary>
        System.Threading.Tasks.Task<string> PostRawAsync<TRequest>(
            string endpoint,
            TRequest request,
            System.Threading.CancellationToken cancellationToken = default);

        System.Threading.Tasks.Task<ApiHttpResult<string>> PostRawWithStatusAsync<TRequest>(
            string endpoint,
            TRequest request,
            System.Threading.CancellationToken cancellationToken = default);

        System.Threading.Tasks.Task<TResponse> PutAsync<TRequest, TResponse>(
            string endpoint,
            TRequest request,
            System.Threading.CancellationToken cancellationToken = default);

        /// <summary>
        /// DeleteAsync takes the body before the cancellation token, the reverse of GetAsync, so a
        /// positional token argument must come third.
        /// </summary>
        System.Threading.Tasks.Task<TResponse> DeleteAsync<TResponse>(
            string endpoint,
            object? body = null,
            System.Threading.CancellationToken cancellationToken = default);

        /// <summary>
        /// The token stays on the client instance, so set it before any calls that need it.
        /// </summary>
        void SetAuthToken(string token);

        void ClearAuthToken();
    }
}
