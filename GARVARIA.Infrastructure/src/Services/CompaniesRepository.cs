using System.Text.Json;
using GARVARIA.Domain.Models;

namespace GARVARIA.Infrastructure.Services;

/// <summary>
/// Repository for company information fetched from API
/// </summary>
public class CompaniesRepository
{
    private static readonly object _lock = new();
    private static CompaniesRepository? _instance;
    private readonly CompaniesApiService _apiService;
    private const string CACHE_FILE = "companies_cache.json";
    private readonly TimeSpan CACHE_EXPIRY = TimeSpan.FromHours(1); // Cache for 1 hour

    private List<CompanyInfo> _companies = new();
    private DateTime _lastFetchTime = DateTime.MinValue;

    private CompaniesRepository()
    {
        _apiService = new CompaniesApiService();
        // The constructor reads only the disk cache, so Instance never blocks on the network; call
        // EnsureLoadedAsync or FetchCompaniesAsync to refresh.
        LoadFromCache();
    }

    /// <summary>
    /// Gets the singleton instance
    /// </summary>
    public static CompaniesRepository Instance
    {
        get
        {
            if (_instance == null)
            {
                lock (_lock)
                {
                    if (_instance == null)
                    {
                        _instance = new CompaniesRepository();
                    }
                }
            }
            return _instance;
        }
    }

    /// <summary>
    /// Event fired when companies are updated
    /// </summary>
    public event Action? OnCompaniesUpdated;

    /// <summary>
    /// Gets all companies
    /// </summary>
    /// <returns>List of all companies</returns>
    public List<CompanyInfo> GetAllCompanies()
    {
        // A copy is returned so callers cannot change the shared list; the list itself is replaced
        // rather than edited on refresh.
        return _companies.ToList();
    }

    /// <summary>
    /// Gets active companies (not suspended or cancelled)
    /// </summary>
    /// <returns>List of active companies</returns>
    public List<CompanyInfo> GetActiveCompanies()
    {
        return _companies.Where(c => !c.Canceled && !c.Suspended).OrderBy(c => c.CompanyName).ToList();
    }

    /// <summary>
    /// Gets company names only (for dropdown binding)
    /// </summary>
    /// <returns>List of company names from API</returns>
    public List<string> GetActiveCompanyNames()
    {
        return GetActiveCompanies().Select(c => c.CompanyName).ToList();
    }

    /// <summary>
    /// Gets company by exact name
    /// </summary>
    /// <param name="companyName">Company name</param>
    /// <returns>CompanyInfo or null</returns>
    public CompanyInfo? GetCompanyByName(string? companyName)
    {
        if (string.IsNullOrWhiteSpace(companyName))
            return null;

        // Matching ignores case; with duplicate names the first entry in API order wins.
        return _companies.FirstOrDefault(c =>
            c.CompanyName.Equals(companyName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Gets company by ID
    /// </summary>
    /// <param name="id">Company ID</param>
    /// <returns>CompanyInfo or null</returns>
    public CompanyInfo? GetCompanyById(int id)
    {
        return _companies.FirstOrDefault(c => c.Id == id);
    }

    /// <summary>
    /// Gets base URL for a company by name
    /// </summary>
    /// <param name="companyName">Company name</param>
    /// <returns>Base URL or null if not found</returns>
    public string? GetBaseUrlByCompanyName(string? companyName)
    {
        var company = GetCompanyByName(companyName);
        return company?.ApiBaseUrl;
    }

    /// <summary>
    /// Gets demo account node ID for a company by name
    /// </summary>
    /// <param name="companyName">Company name</param>
    /// <returns>Demo account node ID or null if not found</returns>
    public string? GetDemoNodeIdByCompanyName(string? companyName)
    {
        var company = GetCompanyByName(companyName);
        return company?.DemoAccountNodeId;
    }

    /// <summary>
    /// Checks if repository has any data
    /// </summary>
    /// <returns>True if data exists</returns>
    public bool HasData()
    {
        return _companies.Count > 0;
    }

    /// <summary>
    /// Checks if cache is still valid
    /// </summary>
    /// <returns>True if cache is valid</returns>
    public bool IsCacheValid()
    {
        // Data loaded from the disk cache keeps _lastFetchTime at MinValue, so it is never valid
        // here and the first fetch after startup always goes to the API.
        return _companies.Count > 0 && (DateTime.Now - _lastFetchTime) < CACHE_EXPIRY;
    }

    /// <summary>
    /// Fetches companies from API asynchronously
    /// </summary>
    /// <param name="forceRefresh">Force refresh even if cache is valid</param>
    /// <returns>True if fetch was successful</returns>
    public async Task<bool> FetchCompaniesAsync(bool forceRefresh = false)
    {
        // Return cached data if valid and not forcing refresh
        if (!forceRefresh && IsCacheValid())
        {
            return true;
        }

        try
        {
            var companies = await _apiService.FetchCompaniesAsync();

            // An empty API result returns false but keeps the previous companies, so a bad
            // response never wipes working data.
            if (companies != null && companies.Count > 0)
            {
                _companies = companies;
                _lastFetchTime = DateTime.Now;
                // The disk cache is written only after a successful non-empty fetch, and the event
                // fires after the list is swapped so handlers read the new data.
                SaveToCache();
                OnCompaniesUpdated?.Invoke();
                return true;
            }
            else
            {
                return false;
            }
        }
        catch (Exception)
        {
            // Fallback to cache on error
            if (_companies.Count > 0)
            {
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Ensures data is loaded
    /// </summary>
    public async Task EnsureLoadedAsync()
    {
        if (!HasData())
        {
            await FetchCompaniesAsync();
        }
    }

    /// <summary>
    /// Saves companies to local cache
    /// </summary>
    private void SaveToCache()
    {
        try
        {
            var appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), GARVARIA.Domain.Branding.Brand.AppDataFolder);
            Directory.CreateDirectory(appDataPath);
            var cachePath = Path.Combine(appDataPath, CACHE_FILE);

            var json = JsonSerializer.Serialize(_companies, new JsonSerializerOptions
            {
                WriteIndented = true
            });

            File.WriteAllText(cachePath, json);
        }
        catch (Exception)
        {
            // Ignore cache save errors
        }
    }

    /// <summary>
    /// Loads companies from local cache
    /// </summary>
    private void LoadFromCache()
    {
        try
        {
            var cachePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
                GARVARIA.Domain.Branding.Brand.AppDataFolder,
                CACHE_FILE);

            if (File.Exists(cachePath))
            {
                var json = File.ReadAllText(cachePath);
                // No case-insensitive option is needed here because SaveToCache wrote these
                // property names with the same serializer defaults.
                var companies = JsonSerializer.Deserialize<List<CompanyInfo>>(json);

                if (companies != null && companies.Count > 0)
                {
                    _companies = companies;
                }
            }
        }
        catch (Exception)
        {
            // Ignore cache load errors, will fetch fresh data
        }
    }

    /// <summary>
    /// Clears cached data
    /// </summary>
    public void ClearCache()
    {
        // Clear empties the list in place, which also empties any list a caller holds from the API
        // result.
        _companies.Clear();
        _lastFetchTime = DateTime.MinValue;

        try
        {
            var cachePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
                GARVARIA.Domain.Branding.Brand.AppDataFolder,
                CACHE_FILE);

            if (File.Exists(cachePath))
            {
                File.Delete(cachePath);
            }
        }
        catch (Exception)
        {
            // Ignore cache clear errors
        }
    }
}
