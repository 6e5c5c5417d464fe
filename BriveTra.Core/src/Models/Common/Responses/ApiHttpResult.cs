using System.Net;

namespace BriveTra.Core.Models.Common.Responses;

/// <summary>
/// An HTTP answer with its status kept: the body is deserialized into Data on success, and the
/// raw text is kept either way so callers can read a server error body.
/// </summary>
public class ApiHttpResult<T>
{
    public bool IsSuccessStatusCode { get; set; }
    public HttpStatusCode StatusCode { get; set; }
    public string? RawContent { get; set; }
    public T? Data { get; set; }
}
