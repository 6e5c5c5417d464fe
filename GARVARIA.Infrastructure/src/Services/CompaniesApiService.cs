using System.Net.Http.Json;
using System.Text.Json;
using GARVARIA.Domain.Models;

namespace GARVARIA.Infrastructure.Services;

/// <summary>
/// Service for fetching company information from backend API.
/// API endpoint is configured via Brand.LicenseApiUrl. API key configured via Brand.LicenseApiKey.
/// </summary>
public class CompaniesApiService
{
    private static readonly HttpClient _httpClient;

    /// <summary>
    /// Launch diagnostics — better-informed "won't connect" triage.
    /// Writes to the same file the Bootstrap logger uses AND to Console.
    ///   • /tmp/brand-runtime.log   — macOS dev / dotnet run
    /// The app's `2>/dev/null &` redirect makes Console output invisible in dev, so
    /// the FILE is the primary record; Console is a best-effort secondary signal.
    /// </summary>
    private static void Log(string msg)
    {
        // Each sink is wrapped on its own, so a failing file write cannot suppress the console
        // line and logging never throws.
        try
        {
            var line = $"{DateTime.Now:HH:mm:ss.fff} [api] {msg}";

            // macOS dev log (visible in forked runs)
            File.AppendAllText("/tmp/brand-runtime.log", line + "\n");
        }
        catch { /* file logging is best-effort */ }

        // Console (stdout/stderr) — kept as a secondary signal
        try { Console.WriteLine("[CompaniesApi] " + msg); } catch { }
    }

    /// <summary>
    /// One client is shared for the process lifetime, so every fetch reuses its connection pool
    /// instead of opening new sockets per call.
    /// </summary>
    static CompaniesApiService()
    {
        var handler = new HttpClientHandler();
        _httpClient = new HttpClient(handler);
        // A 4-second cap keeps a stalled license API from holding up company selection; a timeout
        // surfaces as TaskCanceledException below.
        _httpClient.Timeout = TimeSpan.FromSeconds(4);
        // Keep the companies response out of any shared HTTP cache.
        _httpClient.DefaultRequestHeaders.CacheControl =
            new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
    }

    /// <summary>
    /// Fetches all companies from API
    /// </summary>
    /// <returns>List of companies</returns>
    public async Task<List<CompanyInfo>> FetchCompaniesAsync()
    {
        var apiUrl = GARVARIA.Domain.Branding.Brand.LicenseApiUrl;
        // A missing URL yields an empty list rather than an exception, so callers cannot tell "not
        // configured" from "no companies" by the result alone.
        if (string.IsNullOrWhiteSpace(apiUrl))
        {
            Log("⚠️ Brand.LicenseApiUrl is empty — cannot fetch companies.");
            return new List<CompanyInfo>();
        }
        try
        {
            Log("🔄 Fetching companies from " + apiUrl);
            using var request = new HttpRequestMessage(HttpMethod.Get, apiUrl);

            // Send the per-app shared key so the license API can attribute this
            // install to a specific app type (Bramevo / GARVARIA).
            var apiKey = GARVARIA.Domain.Branding.Brand.LicenseApiKey;
            if (!string.IsNullOrWhiteSpace(apiKey))
                request.Headers.Add("X-Api-Key", apiKey);

            // Non-success codes are turned into HttpRequestException so callers see one failure
            // type for both network and HTTP errors.
            using var response = await _httpClient.SendAsync(request);

            if (!response.IsSuccessStatusCode)
            {
                Log($"❌ API returned {response.StatusCode}");
                throw new HttpRequestException($"API returned {response.StatusCode}");
            }

            var responseContent = await response.Content.ReadAsStringAsync();

            // Empty body, null JSON and an empty array all return an empty list; only transport,
            // timeout and parse failures throw.
            if (string.IsNullOrWhiteSpace(responseContent))
            {
                Log("⚠️ API returned empty response");
                return new List<CompanyInfo>();
            }

            // Deserialize JSON
            var options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };

            var companies = JsonSerializer.Deserialize<List<CompanyInfo>>(responseContent, options);

            if (companies == null || companies.Count == 0)
            {
                Log("⚠️ No companies found in response");
                return new List<CompanyInfo>();
            }

            Log($"✅ Fetched {companies.Count} companies from API");
            return companies;
        }
        catch (HttpRequestException ex)
        {
            Log("❌ Network error: " + ex.Message);
            throw;
        }
        catch (TaskCanceledException ex)
        {
            Log("❌ Request timeout: " + ex.Message);
            throw;
        }
        catch (JsonException ex)
        {
            Log("❌ Invalid JSON: " + ex.Message);
            throw;
        }
    }
}
