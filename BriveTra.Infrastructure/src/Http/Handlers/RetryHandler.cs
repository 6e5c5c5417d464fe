namespace BriveTra.Infrastructure.Http.Handlers;

using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using BriveTra.Infrastructure.Logging;

/// <summary>
/// Handler for HTTP request retry logic
/// </summary>
public sealed class RetryHandler
{
    /// <summary>
    /// Delays are computed in milliseconds and passed through doubling, so a zero initial delay
    /// stays zero and every wait is then only jitter.
    /// </summary>
    private readonly TimeSpan _initialRetryDelay;
    private readonly FileLogger _logger;
    private readonly TimeSpan _maxJitter;

    /// <summary>
    /// A value of zero or one means the operation runs once with no retry, since the attempt count
    /// is checked after the first call.
    /// </summary>
    private readonly int _maxRetryAttempts;
    private readonly TimeSpan _maxRetryDelay;

    /// <summary>
    /// Initializes a new instance of the RetryHandler class
    /// </summary>
    /// <param name="maxRetryAttempts">Maximum number of retry attempts. Default is 3.</param>
    /// <param name="initialRetryDelay">Initial delay before first retry. Default is 1 second.</param>
    /// <param name="maxRetryDelay">Maximum delay between retries. Default is 30 seconds.</param>
    /// <remarks>
    /// Implements exponential backoff with jitter. Each retry attempt waits longer than the previous one,
    /// up to the maximum delay. Jitter is added to prevent thundering herd problem.
    /// </remarks>
    /// <example>
    /// <code>
    /// var retryHandler = new RetryHandler(
    ///     maxRetryAttempts: 5,
    ///     initialRetryDelay: TimeSpan.FromSeconds(1),
    ///     maxRetryDelay: TimeSpan.FromSeconds(30)
    /// );
    /// </code>
    /// </example>
    public RetryHandler(
        int maxRetryAttempts = 3,
        TimeSpan? initialRetryDelay = null,
        TimeSpan? maxRetryDelay = null
    )
    {
        _logger = LogManager.Instance.GetLogger(nameof(RetryHandler));
        _maxRetryAttempts = maxRetryAttempts;
        _initialRetryDelay = initialRetryDelay ?? TimeSpan.FromSeconds(1);
        _maxRetryDelay = maxRetryDelay ?? TimeSpan.FromSeconds(30);
        // Jitter is fixed at up to 250 ms and is added after the cap, so a wait can exceed the
        // maximum delay by that much.
        _maxJitter = TimeSpan.FromMilliseconds(250);
    }

    /// <summary>
    /// Executes an operation with retry logic
    /// </summary>
    /// <param name="operation">The operation to execute</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>HTTP response message</returns>
    /// <remarks>
    /// Automatically retries on 500, 502, 503, 504, 408 Request Timeout, 429 Too Many Requests, and network timeouts.
    /// Uses exponential backoff with jitter to reduce server load.
    /// Honors Retry-After header when present in the response.
    /// </remarks>
    public async Task<HttpResponseMessage> ExecuteWithRetryAsync(
        Func<Task<HttpResponseMessage>> operation,
        CancellationToken cancellationToken = default
    )
    {
        int attempt = 0;
        var currentDelay = _initialRetryDelay;
        Exception? lastException = null;

        while (true)
        {
            attempt++;
            TimeSpan? responseDelay = null;

            try
            {
                // The operation delegate is called again on every attempt, so it must build a
                // fresh request each time because a sent request cannot be reused.
                var response = await operation();

                // On the last attempt a retryable failure response is returned to the caller as
                // is, not replaced by the timeout response.
                if (response.IsSuccessStatusCode || !ShouldRetry(response.StatusCode) ||
                    attempt >= _maxRetryAttempts)
                    return response;

                // The delay is read before disposing, because the Retry-After header belongs to
                // the response being disposed.
                responseDelay = GetRetryDelay(response, currentDelay);
                response.Dispose();
                _logger.Warning(
                    $"Request failed with status {response.StatusCode}. Retry attempt {attempt}/{_maxRetryAttempts}"
                );
            }
            catch (HttpRequestException ex) when (attempt < _maxRetryAttempts)
            {
                lastException = ex;
                _logger.Warning(
                    $"Request failed with exception. Retry attempt {attempt}/{_maxRetryAttempts}",
                    ex
                );
            }
            catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested &&
                                                   attempt < _maxRetryAttempts)
            {
                lastException = ex;
                _logger.Warning($"Request timeout. Retry attempt {attempt}/{_maxRetryAttempts}", ex);
            }

            // Reached only after a retry was logged, so with a count of one or more this branch
            // runs only when the attempt limit is zero or negative.
            if (attempt >= _maxRetryAttempts)
            {
                if (lastException != null)
                    _logger.Warning("Request failed after max retry attempts; returning timeout response.",
                        lastException);

                // The caller owns and must dispose this synthetic 408 response like any real one.
                return new HttpResponseMessage(HttpStatusCode.RequestTimeout)
                {
                    ReasonPhrase = "Request timed out after retry attempts."
                };
            }

            // Exceptions carry no Retry-After, so the plain backoff delay plus jitter is used.
            var delayToUse = responseDelay ?? GetRetryDelay(null, currentDelay);
            // Cancelling the token during the wait throws TaskCanceledException out of the method
            // rather than returning a response.
            await Task.Delay(delayToUse, cancellationToken);

            // The next delay doubles the wait just used, jitter and server hint included. For
            // example 1 s plus 0.2 s jitter gives 2.4 s, then about 4.8 s, capped at the maximum.
            currentDelay = IncreaseDelay(delayToUse);
        }
    }

    /// <summary>
    /// Executes a typed operation with retry logic
    /// </summary>
    /// <typeparam name="T">Return type</typeparam>
    /// <param name="operation">The operation to execute (no need to check response status)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Result of the operation</returns>
    /// <remarks>
    /// Retries ONLY on network exceptions (HttpRequestException, TaskCanceledException).
    /// For HTTP status-based retry logic (5xx, 429), use ExecuteWithRetryAsync(HttpResponseMessage) version.
    /// </remarks>
    public async Task<T> ExecuteWithRetryAsync<T>(
        Func<Task<T>> operation,
        CancellationToken cancellationToken = default
    )
    {
        int attempt = 0;
        var currentDelay = _initialRetryDelay;
        Exception? lastException = null;

        // If the attempt limit is zero or negative the operation still runs once with no retry.
        while (attempt < Math.Max(_maxRetryAttempts, 1))
        {
            attempt++;

            try
            {
                // Only exceptions are retried here; any value the operation returns, even an error
                // result, ends the loop.
                return await operation();
            }
            catch (HttpRequestException ex)
            {
                lastException = ex;
                _logger.Warning($"Request failed with exception. Retry attempt {attempt}/{_maxRetryAttempts}", ex);
            }
            catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
            {
                lastException = ex;
                _logger.Warning($"Request timeout. Retry attempt {attempt}/{_maxRetryAttempts}", ex);
            }

            if (attempt >= _maxRetryAttempts)
                break;

            // Wait before retrying
            var delayToUse = GetRetryDelay(null, currentDelay);
            // Cancelling the token during this wait throws instead of retrying again.
            await Task.Delay(delayToUse, cancellationToken);

            // Increase delay for next attempt (exponential backoff)
            currentDelay = IncreaseDelay(delayToUse);
        }

        // All retries exhausted - throw last exception
        if (lastException != null)
            throw lastException;

        // Not reached in practice, since the loop always runs and records an exception before leaving.
        return default!;
    }

    private bool ShouldRetry(HttpStatusCode statusCode)
    {
        // Retry on transient errors
        return statusCode switch
        {
            HttpStatusCode.RequestTimeout => true, // 408
            HttpStatusCode.InternalServerError => true, // 500
            HttpStatusCode.BadGateway => true, // 502
            HttpStatusCode.ServiceUnavailable => true, // 503
            HttpStatusCode.GatewayTimeout => true, // 504
            HttpStatusCode.TooManyRequests => true, // 429
            _ => false
        };
    }

    /// <summary>
    /// With the defaults the waits grow roughly 1, 2, 4, 8, 16, then stay at 30 seconds.
    /// </summary>
    private TimeSpan IncreaseDelay(TimeSpan currentDelay)
    {
        // Exponential backoff: double the delay
        var newDelay = TimeSpan.FromMilliseconds(currentDelay.TotalMilliseconds * 2);

        // Cap at maximum delay
        return newDelay > _maxRetryDelay ? _maxRetryDelay : newDelay;
    }

    /// <summary>
    /// A null response yields only the backoff delay plus jitter.
    /// </summary>
    private TimeSpan GetRetryDelay(HttpResponseMessage? response, TimeSpan currentDelay)
    {
        var delayToUse = currentDelay;

        // Check for server-specified retry delay
        if (response?.Headers?.RetryAfter != null)
        {
            var retryAfter = response.Headers.RetryAfter;

            if (retryAfter.Delta.HasValue)
            {
                // Server specified a specific delay
                delayToUse = retryAfter.Delta.Value;
            }
            else if (retryAfter.Date.HasValue)
            {
                // Server specified an absolute time
                var waitTime = retryAfter.Date.Value - DateTimeOffset.UtcNow;

                // A Retry-After date already in the past keeps the backoff delay instead of
                // waiting zero.
                if (waitTime > TimeSpan.Zero)
                    delayToUse = waitTime;
            }
        }

        // Ensure we don't exceed the maximum
        if (delayToUse > _maxRetryDelay)
            delayToUse = _maxRetryDelay;

        // Add jitter to prevent thundering herd
        var jitter = Random.Shared.NextDouble() * _maxJitter.TotalMilliseconds;
        return delayToUse + TimeSpan.FromMilliseconds(jitter);
    }
}
