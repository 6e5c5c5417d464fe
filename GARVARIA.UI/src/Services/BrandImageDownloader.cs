using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Threading.Tasks;

namespace GARVARIA.UI.Services;

/// <summary>
/// Downloads brand images (the company logo of the history report) once per address and keeps
/// the bytes; an empty address or a failed download gives null.
/// </summary>
public static class BrandImageDownloader
{
    private static readonly ConcurrentDictionary<string, byte[]> Cache = new();
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };

    public static async Task<byte[]?> GetBytesAsync(string? url)
    {
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return null;
        if (Cache.TryGetValue(url, out var cached))
            return cached;
        try
        {
            var bytes = await Http.GetByteArrayAsync(uri).ConfigureAwait(false);
            Cache[url] = bytes;
            return bytes;
        }
        catch
        {
            return null;
        }
    }
}
