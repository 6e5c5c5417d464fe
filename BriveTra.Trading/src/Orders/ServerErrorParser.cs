using BriveTra.Core.Models.Common.Responses;
using BriveTra.Infrastructure.Serialization;
namespace BriveTra.Trading.Orders;

/// <summary>
/// Shapes a server's `{ code, message }` (or short plain-text) response body
/// into the SDK's standard error envelope.
/// </summary>
public static class ServerErrorParser
{
    /// <summary>
    /// Builds a standard error envelope for a server result that was returned
    /// as parsable content (for example a non-success HTTP status the stack did
    /// not treat as a transport error).
    /// </summary>
    /// <param name="rawContent">The raw response body from the server.</param>
    /// <param name="operation">A short label for the operation/transport in use (used only as a fallback context).</param>
    public static ApiResponse<T> ToErrorResponse<T>(string? rawContent, string operation)
    {
        var (code, message) = Parse(rawContent);
        // A blank parsed message falls back to a generic text built from operation, e.g. "Close
        // position was rejected by the trading server."
        return ApiResponse<T>.ErrorResponse(
            string.IsNullOrWhiteSpace(message) ? $"{operation} was rejected by the trading server." : message,
            code);
    }

    /// <summary>
    /// Extracts the machine-readable <c>code</c> and human-readable
    /// <c>message</c> from a server error payload, if any. Uses only
    /// whichever is present, and falls back to a short non-HTML plain-text
    /// body. Returns nulls when nothing usable is present.
    /// </summary>
    public static (string? Code, string? Message) Parse(string? rawContent)
    {
        if (string.IsNullOrWhiteSpace(rawContent))
        {
            return (null, null);
        }

        // Structured form first: { "code": "...", "message": "..." }
        var envelope = JsonSerializer.Instance.Deserialize<ServerErrorEnvelope>(rawContent);
        // The envelope counts only when code or message has text; an object without either field
        // falls through to the plain-text check.
        if (envelope is not null && (!string.IsNullOrWhiteSpace(envelope.Message) ||
                                      !string.IsNullOrWhiteSpace(envelope.Code)))
        {
            return (envelope.Code, envelope.Message);
        }

        // Fall back to a short, non-HTML plain-text body.
        var trimmed = rawContent.Trim();
        // Bodies longer than 300 characters or starting with '<' are rejected, which drops HTML
        // error pages and long dumps.
        if (trimmed.Length > 0 && trimmed.Length <= 300 && trimmed[0] != '<')
        {
            return (null, trimmed);
        }

        return (null, null);
    }

    private sealed class ServerErrorEnvelope
    {
        public string? Code { get; set; }
        public string? Message { get; set; }
    }

}
