/*
 * Builds the list of device sessions shown for the signed-in trading account and disconnects
 * remote sessions through the authenticated BriveTra client. GetActiveSessionsAsync fetches
 * account sessions, drops internal transport ones, picks the current one by nearest login time,
 * and puts a locally built entry for this machine first, followed by one entry per distinct remote
 * IP. Remote entries are classified by keyword tables over the child name, session type and IP
 * hint. Their Location is filled in later by a background geolocation pass that mutates the same
 * DTO objects already returned. The current-device entry likewise gets its public IP and location
 * from a background task started before it is returned. Besides the singleton itself, the cached
 * device ID is the only static state shared across calls.
 */
namespace GARVARIA.Infrastructure.Services;

using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using RIO = System.Runtime.InteropServices.RuntimeInformation;
using System.Linq;
using BriveTra.Core.Models.Account.Sessions;

using GARVARIA.Domain.DTOs;

/// <summary>
/// Holds no instance fields, so the singleton only gives callers one shared access point to these
/// operations.
/// </summary>
public class DeviceSessionService
{
    /// <summary>
    /// Created on first access to Instance and kept for the process lifetime; Lock guards only its
    /// creation.
    /// </summary>
    private static DeviceSessionService? _instance;
    private static readonly object Lock = new();

    /// <summary>
    /// Private so that Instance is the only way to obtain the service.
    /// </summary>
    private DeviceSessionService() { }

    public static DeviceSessionService Instance
    {
        get
        {
            // The unlocked check skips locking once the instance exists, and the ??= inside the
            // lock ensures that two threads racing past the first check still create only one
            // instance.
            if (_instance == null)
            {
                lock (Lock)
                {
                    _instance ??= new DeviceSessionService();
                }
            }
            return _instance;
        }
    }

    /// <summary>
    /// Set by GetDeviceId on success or fallback, so the ID stays stable for the rest of the
    /// process even if the file later changes or becomes unreadable.
    /// </summary>
    private static string? _cachedDeviceId;

    /// <summary>
    /// Returns an empty list when there is no authenticated client; otherwise the first element is
    /// the current-device entry, followed by remote entries in API order. Exceptions after that
    /// point are swallowed and whatever was already added is returned, so a failure mid-loop yields
    /// a partial list.
    /// </summary>
    public async Task<List<DeviceSessionDto>> GetActiveSessionsAsync()
    {
        List<DeviceSessionDto> sessions = new();

        try
        {
            BriveTra.Client.TradeClient.BriveTraClient? client = BriveTraClientService.Instance.Client;
            if (client == null || !client.IsAuthenticated)
            {
                return sessions;
            }

            // Only this one call is made, so sessions not in its result never appear in the list.
            var apiSessions = await client.Account.GetClientSessionsV2Async(1, 50);

            // Match by login time closest to the client session's login time (both UTC)
            DateTime? currentSessionLoginUtc = client.Session.LoginTime;
            // Transport-level sessions are removed before matching and listing, so they can
            // neither be chosen as current nor shown.
            var userVisibleSessions = apiSessions
                .Where(s => !IsInternalTransportSession(s.SessionType))
                .ToList();

            ClientSessionDto? currentMatch = null;
            // With no login time on the client session, or no visible sessions, currentMatch stays
            // null and the else branch builds the current entry without API data.
            if (currentSessionLoginUtc != null && userVisibleSessions.Count > 0)
            {
                // Only active sessions are candidates. Example: a client login at 10:00:00 and
                // sessions at 09:59:58 and 10:00:05 give distances of 2 s and 5 s, so the first is
                // chosen; ties keep API order because OrderBy is stable.
                currentMatch = userVisibleSessions
                    .Where(s => s.IsActive)
                    .OrderBy(s => Math.Abs((s.LoginTime - currentSessionLoginUtc.Value).TotalSeconds))
                    .FirstOrDefault();
            }

            // Maps each remote DTO to its bare IP for the later geo pass, so the background task
            // writes Location into the same objects the caller receives.
            var rawIpsByMappedSession = new Dictionary<DeviceSessionDto, string>();
            if (currentMatch != null)
            {
                sessions.Add(await BuildCurrentDeviceSessionAsync(currentMatch));
                // Seeding with the current session's IP hides remote sessions from that same
                // address; a current entry and another session both on address A leave only the
                // current entry listed.
                var seenOtherIps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var currentIp = SplitIpHint(currentMatch.Ip).IpPart;
                if (currentIp != "—")
                {
                    seenOtherIps.Add(currentIp);
                }

                foreach (var s in userVisibleSessions)
                {
                    // The matched session is already represented by the current-device entry.
                    if (s.SessionId == currentMatch.SessionId)
                        continue;
                    var ipOnly = SplitIpHint(s.Ip).IpPart;
                    // HashSet.Add returns false on a repeat, so only the first session per IP is
                    // kept; sessions with no IP ("—") are never treated as duplicates and all
                    // appear.
                    bool isDuplicateIp = ipOnly != "—" && !seenOtherIps.Add(ipOnly);
                    if (isDuplicateIp)
                        continue;
                    var mapped = MapRemoteSession(s);
                    sessions.Add(mapped);
                    // Sessions without an IP are left out of the geo pass and keep the
                    // "Resolving…" location set by MapRemoteSession.
                    if (ipOnly != "—")
                    {
                        rawIpsByMappedSession[mapped] = ipOnly;
                    }
                }
            }
            else
            {
                // With no API match, the entry is built from local machine data only.
                sessions.Add(await BuildCurrentDeviceSessionAsync());
                // Unlike the matched branch, no IP is seeded first, so every visible session is
                // listed once per distinct IP.
                var seenOtherIps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var s in userVisibleSessions)
                {
                    var ipOnly = SplitIpHint(s.Ip).IpPart;
                    bool isDuplicateIp = ipOnly != "—" && !seenOtherIps.Add(ipOnly);
                    if (isDuplicateIp)
                        continue;
                    var mapped = MapRemoteSession(s);
                    sessions.Add(mapped);
                    if (ipOnly != "—")
                    {
                        rawIpsByMappedSession[mapped] = ipOnly;
                    }
                }
            }

            // Skipped when there are no remote entries or none of them had an IP.
            if (rawIpsByMappedSession.Count > 0)
            {
                // Fire-and-forget — geo lookups must never block the sessions list or freeze the UI.
                _ = ResolveCountriesForRemoteSessionsAsync(rawIpsByMappedSession);
            }
        }
        catch (Exception ex)
        {
            // Silently handle session retrieval errors
        }

        return sessions;
    }

    /// <summary>Resolves broker/API peer IPs to city, country via ip-api.com.</summary>
    private static async Task ResolveCountriesForRemoteSessionsAsync(
        IReadOnlyDictionary<DeviceSessionDto, string> rawIpsByMappedSession)
    {
        // Looks up each distinct IP once, then writes a location string into every DTO mapped to
        // it.
        if (rawIpsByMappedSession.Count == 0)
        {
            return;
        }

        // Case-insensitive map from IP to location text; "—" records a failed or unsuccessful
        // lookup so that IP is not queried again in this pass.
        var byIp = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Six-second timeout per request; lookups run one after another, so many distinct IPs
        // lengthen this background pass but never the caller.
        using (var httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(6) })
        {
            foreach (var ip in rawIpsByMappedSession.Values.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (byIp.ContainsKey(ip))
                    continue;
                try
                {
                    // The IP is escaped as a single path segment before being placed in the
                    // request URL.
                    var geoUrl =
                        $"http://ip-api.com/json/{Uri.EscapeDataString(ip)}?fields=status,country,city";
                    var geoResponse = await httpClient.GetStringAsync(geoUrl);
                    using var document = JsonDocument.Parse(geoResponse);
                    var root = document.RootElement;
                    if (root.TryGetProperty("status", out var status) && status.GetString() == "success")
                    {
                        var city = root.TryGetProperty("city", out var c) ? c.GetString() ?? "" : "";
                        var country = root.TryGetProperty("country", out var co) ? co.GetString() ?? "" : "";
                        // Example: city "Paris" and country "France" give "Paris, France"; an
                        // empty city gives just the country, which may itself be empty.
                        byIp[ip] = !string.IsNullOrEmpty(city) ? $"{city}, {country}" : country;
                    }
                    else
                    {
                        byIp[ip] = "—";
                    }
                }
                catch
                {
                    // Network errors, timeouts and malformed JSON all record "—" for that IP
                    // instead of ending the loop.
                    byIp[ip] = "—";
                }
            }

            foreach (var (session, raw) in rawIpsByMappedSession)
            {
                // Empty or whitespace results, such as a success response with neither city nor
                // country, also display "—".
                session.Location = byIp.TryGetValue(raw, out var loc) && !string.IsNullOrWhiteSpace(loc)
                    ? loc
                    : "—";
            }
        }
    }

    /// <summary>
    /// Decides which API sessions are hidden; null or blank types count as user-visible. Exact
    /// matches on the trimmed, lower-cased type catch the listed words, while substring checks
    /// catch hub names and prefixed types, e.g. "System-Sync" becomes "system-sync" and matches
    /// "system-".
    /// </summary>
    private static bool IsInternalTransportSession(string? sessionType)
    {
        if (string.IsNullOrWhiteSpace(sessionType))
        {
            return false;
        }

        var t = sessionType.Trim().ToLowerInvariant();
        if (t == "internal" || t == "system" || t == "background" || t == "worker" || t == "service" ||
            t == "maintenance")
        {
            return true;
        }

        if (t.Contains("signalr hub") || t.Contains("signal-r hub"))
        {
            return true;
        }

        if (t.Contains("internal-") || t.Contains("system-"))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Joins child name, session type and IP hint into one text and runs every classifier on it, so
    /// a keyword in any of the three affects name, label, OS and icon. Example: child name "Galaxy
    /// S24" with type "Android" gives "Galaxy S24 Android", yielding name "Galaxy S24", label
    /// "Mobile — Android", OS "Android" and icon 📱.
    /// </summary>
    private static DeviceSessionDto MapRemoteSession(ClientSessionDto api)
    {
        var rawType = api.SessionType ?? string.Empty;
        var (ipPart, ipHintCountryCode) = SplitIpHint(api.Ip);
        var geoSource = string.Join(
            " ",
            new[] { api.ChildName, rawType, ipHintCountryCode }.Where(s => !string.IsNullOrWhiteSpace(s)));

        var deviceName = ParseDeviceName(geoSource);
        var deviceLabel = ToFriendlyDeviceLabel(geoSource);
        var operatingSystem = ParseOperatingSystem(geoSource);

        // Any occurrence of "investor" in the combined text marks an investor login; everything
        // else is reported as Master.
        var loginType = geoSource.Contains("investor", StringComparison.OrdinalIgnoreCase) ? "Investor" : "Master";

        // DeviceId repeats the session ID and LastActiveTime repeats LoginTime; Location starts as
        // "Resolving…" until the geo pass replaces it.
        return new DeviceSessionDto
        {
            SessionId = api.SessionId.ToString(System.Globalization.CultureInfo.InvariantCulture),
            DeviceId = api.SessionId.ToString(System.Globalization.CultureInfo.InvariantCulture),
            DeviceName = deviceName,
            Platform = deviceLabel,
            OperatingSystem = operatingSystem,
            AppVersion = "—",
            IpAddress = ipPart,
            Location = "Resolving…",
            LoginType = loginType,
            LoginTime = api.LoginTime,
            LastActiveTime = api.LoginTime,
            IsCurrentDevice = false,
            IsOnline = api.IsActive,
            ClientApp = deviceLabel,
            DeviceIcon = GetIconForSessionType(geoSource)
        };
    }

    /// <summary>
    /// Used for both remote and current entries; null or blank becomes "—", otherwise only
    /// surrounding whitespace is removed.
    /// </summary>
    public static string FormatIp(string? ip)
    {
        return string.IsNullOrWhiteSpace(ip) ? "—" : ip.Trim();
    }

    /// <summary>Splits broker IP field into real IP + optional leading hint (e.g. "TH 1.2.3.4" → IP + "TH").</summary>
    private static (string IpPart, string? CountryCodeHint2) SplitIpHint(string? rawIp)
    {
        // The "—" returned here is the value GetActiveSessionsAsync checks to skip deduplication
        // and geo lookup.
        if (string.IsNullOrWhiteSpace(rawIp))
        {
            return ("—", null);
        }

        var normalized = rawIp.Trim();
        var space = normalized.IndexOf(' ');
        // Only the first space is used to split the value into a prefix and the rest.
        if (space > 0)
        {
            var prefix = normalized[..space].Trim();
            var suffix = normalized[(space + 1)..].Trim();
            // The rest counts as an address only if it has a dot or a colon; otherwise the whole
            // trimmed text is returned as the IP with no hint, so "local host" gives ("local
            // host", null).
            if (suffix.Contains('.') || suffix.Contains(':'))
            {
                return (suffix, prefix);
            }
        }

        return (normalized, null);
    }

    /// <summary>Picks brand-like names from substrings like "galaxy s24" → "Galaxy S24".</summary>
    private static string ParseDeviceName(string? sessionType)
    {
        // Checks groups in a fixed priority: Apple, Android brands, desktop makers, then browser
        // words, form-factor words, protocol jargon, and finally a generic label. Within each
        // FindFirst list longer names come first, so "iphone 15 pro max" matches before "iphone
        // 15".
        var t = (sessionType ?? string.Empty).Trim();
        if (t.Length == 0) return "Unknown Device";
        var s = t.ToLowerInvariant();

        // iOS / Apple
        var iphone = FindFirst(s,
            "iphone 15 pro max", "iphone 15 pro", "iphone 15 plus", "iphone 15",
            "iphone 14 pro max", "iphone 14 pro", "iphone 14 plus", "iphone 14",
            "iphone 13 pro max", "iphone 13 pro", "iphone 13",
            "iphone se", "iphone");
        // Returns the matched needle, not the input text, title-cased: a match on "iphone 15 pro"
        // gives "Iphone 15 Pro".
        if (iphone != null) return TitleCase(iphone);

        var ipad = FindFirst(s, "ipad pro", "ipad air", "ipad mini", "ipad");
        if (ipad != null) return TitleCase(ipad);

        // Android
        var galaxy = FindFirst(s, "galaxy s24", "galaxy s23", "galaxy s22", "galaxy", "samsung");
        if (galaxy != null) return TitleCase(galaxy);
        var pixel = FindFirst(s, "pixel 8", "pixel 7", "pixel");
        if (pixel != null) return TitleCase(pixel);
        var oem = FindFirst(s, "huawei", "xiaomi", "oppo", "vivo", "oneplus", "honor", "redmi");
        if (oem != null) return TitleCase(oem);

        // Desktop OEM
        var mac = FindFirst(s, "macbook pro", "macbook air", "macbook", "imac", "mac mini");
        if (mac != null) return TitleCase(mac);
        var surface = FindFirst(s, "surface pro", "surface");
        if (surface != null) return TitleCase(surface);
        var chromebook = FindFirst(s, "chromebook");
        if (chromebook != null) return TitleCase(chromebook);

        // Reached only when no brand matched, so "galaxy chrome" has already returned "Galaxy"
        // above.
        if (s.Contains("web") || s.Contains("browser") || s.Contains("chrome") || s.Contains("firefox") ||
            s.Contains("safari") || s.Contains("edge") || s.Contains("opera"))
            return "Web Trader";

        if (s.Contains("mobile")) return "Mobile";
        if (s.Contains("tablet")) return "Tablet";
        if (s.Contains("desktop")) return "Desktop";

        // Passes the original-case text; LooksLikeProtocolJargon lower-cases it itself, so a type
        // such as "REST API" maps to "Mobile".
        if (LooksLikeProtocolJargon(t))
            return "Mobile";

        return "Trading Platform";
    }

    /// <summary>
    /// Used only as the UDP connect target in GetLocalIpAddress to learn which local interface
    /// routes outward.
    /// </summary>
    private const string ApiIpv4Target = "8.8.8.8";

    /// <summary>
    /// First match wins, so OS names beat browser names: "android chrome" yields "Android". Opera
    /// is tested before Chrome and Chrome before Safari, so text naming several browsers reports
    /// the earliest in that order.
    /// </summary>
    private static string ParseOperatingSystem(string? sessionTypeAndName)
    {
        var s = (sessionTypeAndName ?? string.Empty).ToLowerInvariant();
        if (s.Length == 0) return "—";

        if (s.Contains("ios") || s.Contains("iphone") || s.Contains("ipad") || s.Contains("ipod"))
            return "iOS";
        if (s.Contains("android"))
            return "Android";
        if (s.Contains("macos") || s.Contains("mac os") || s.Contains("osx") || s.Contains("os x"))
            return "macOS";
        if (s.Contains("windows") || s.Contains("win11") || s.Contains("win10") || s.Contains("win32") ||
            s.Contains("win64"))
            return "Windows";
        if (s.Contains("ubuntu") || s.Contains("debian") || s.Contains("fedora") || s.Contains("arch") ||
            s.Contains("linux"))
            return "Linux";
        if (s.Contains("chromeos")) return "ChromeOS";
        if (s.Contains("opera")) return "Opera";
        if (s.Contains("chrome")) return "Chrome";
        if (s.Contains("firefox")) return "Firefox";
        if (s.Contains("safari")) return "Safari";
        if (s.Contains("edge")) return "Edge";
        return "—";
    }

    /// <summary>
    /// Returns the first needle, in argument order, that occurs in haystack by ordinal comparison,
    /// or null; callers pass lower-cased text and lower-case needles.
    /// </summary>
    private static string? FindFirst(string haystack, params string[] needles)
    {
        foreach (var n in needles)
        {
            if (haystack.Contains(n)) return n;
        }

        return null;
    }

    /// <summary>
    /// Splits on spaces, hyphens and underscores, upper-cases each part's first character and
    /// rejoins with single spaces, so "mac-mini" becomes "Mac Mini"; the rest of each part keeps
    /// its case.
    /// </summary>
    private static string TitleCase(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return s;
        var parts = s.Split(new[] { ' ', '-', '_' }, StringSplitOptions.RemoveEmptyEntries);
        var sb = new StringBuilder(s.Length);
        for (var i = 0; i < parts.Length; i++)
        {
            if (i > 0) sb.Append(' ');
            var p = parts[i];
            sb.Append(char.ToUpperInvariant(p[0]));
            if (p.Length > 1) sb.Append(p[1..]);
        }

        return sb.ToString();
    }

    /// <summary>
    /// True when any token, after splitting on space, hyphen, underscore, dot and slash, equals one
    /// of the listed words: "SignalR-Hub" splits into "signalr" and "hub" and matches, while "apis"
    /// does not.
    /// </summary>
    private static bool LooksLikeProtocolJargon(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return false;
        var parts = s.ToLowerInvariant().Split(
            new[] { ' ', '-', '_', '.', '/' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return false;
        // Rebuilt on each call; lookups are exact token matches, not substring tests.
        var jargon = new HashSet<string>
        {
            "api", "rest", "ws", "tcp", "hub", "socket", "signalr", "websocket"
        };
        return parts.Any(jargon.Contains);
    }

    /// <summary>Friendly platform label.</summary>
    private static string ToFriendlyDeviceLabel(string? sessionType)
    {
        // Order differs from ParseDeviceName: OS and form-factor words are checked before browser
        // words, then desktop OSes, so "android web" gives "Mobile — Android"; "mac" is a
        // substring test and also matches inside "macbook".
        if (string.IsNullOrWhiteSpace(sessionType))
        {
            return "Unknown Device";
        }

        var t = sessionType.ToLowerInvariant();

        if (t.Contains("ios") || t.Contains("iphone") || t.Contains("ipad"))
        {
            return "Mobile — iOS";
        }

        if (t.Contains("android"))
        {
            return "Mobile — Android";
        }

        if (t.Contains("mobile"))
        {
            return "Mobile";
        }

        if (t.Contains("tablet"))
        {
            return "Tablet";
        }

        if (t.Contains("web") || t.Contains("browser") || t.Contains("chrome") || t.Contains("firefox") ||
            t.Contains("safari") || t.Contains("edge"))
        {
            return "Web Trader";
        }

        if (t.Contains("mac") || t.Contains("osx"))
        {
            return "Desktop — macOS";
        }

        if (t.Contains("windows") || t.Contains("win32") || t.Contains("win64"))
        {
            return "Desktop — Windows";
        }

        if (t.Contains("linux") || t.Contains("ubuntu") || t.Contains("debian"))
        {
            return "Desktop — Linux";
        }

        if (t.Contains("desktop"))
        {
            return "Desktop";
        }

        // Checked after every OS, form-factor and browser word, so "web trader" has already
        // returned "Web Trader" above.
        if (t.Contains("trader"))
        {
            return "Trader";
        }

        if (LooksLikeProtocolJargon(sessionType))
        {
            return "Mobile";
        }

        return "Trading Platform";
    }

    /// <summary>
    /// Callers pass the joined text from MapRemoteSession, which is never null; mobile words win
    /// over web, and anything unmatched falls back to the laptop icon.
    /// </summary>
    private static string GetIconForSessionType(string sessionType)
    {
        var t = sessionType.ToLowerInvariant();
        if (t.Contains("mobile") || t.Contains("ios") || t.Contains("android"))
        {
            return "📱";
        }

        if (t.Contains("web") || t.Contains("browser"))
        {
            return "🌐";
        }

        if (t.Contains("desktop"))
        {
            return "💻";
        }

        if (LooksLikeProtocolJargon(sessionType))
        {
            return "📱";
        }

        return "💻";
    }

    /// <summary>
    /// Builds the entry for this machine from matched's API fields when given and from local
    /// environment data otherwise. The returned object is later changed by a background task that
    /// replaces IpAddress and Location, so callers may first see "Loading..." and the resolved
    /// values afterwards.
    /// </summary>
    private async Task<DeviceSessionDto> BuildCurrentDeviceSessionAsync(ClientSessionDto? matched = null)
    {
        var authService = AuthenticationService.Instance;
        var sessionType = matched?.SessionType;
        // An investor session type takes precedence; otherwise GetCurrentLoginType supplies the
        // value.
        var loginType = !string.IsNullOrWhiteSpace(sessionType) &&
                        sessionType.Contains("investor", StringComparison.OrdinalIgnoreCase)
            ? "Investor"
            : GetCurrentLoginType();

        // Without a match, SessionId is the first 12 hex characters of a new GUID and differs on
        // every call; LoginTime prefers the API value, then the authentication service's recorded
        // time, then the current time.
        var session = new DeviceSessionDto
        {
            SessionId = matched?.SessionId.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        ?? Guid.NewGuid().ToString("N").Substring(0, 12),
            DeviceId = GetDeviceId(),
            DeviceName = GetDeviceName(),
            Platform = GetPlatformType(),
            OperatingSystem = GetOperatingSystemInfo(),
            AppVersion = GetAppVersion(),
            IpAddress = !string.IsNullOrWhiteSpace(matched?.Ip)
                ? FormatIp(matched.Ip)
                : "Loading...",
            Location = "Loading...",
            LoginType = loginType,
            LoginTime = matched?.LoginTime ?? authService.CurrentLoginTime ?? DateTime.UtcNow,
            LastActiveTime = DateTime.UtcNow,
            IsCurrentDevice = true,
            IsOnline = matched?.IsActive ?? true,
            ClientApp = string.IsNullOrWhiteSpace(sessionType) ? "VertexPro Desktop" : sessionType,
            DeviceIcon = GetDeviceIcon()
        };

        // Update location and IP asynchronously
        _ = Task.Run(async () =>
        {
            // The background result replaces any IP taken from the API match. If the lookup
            // throws, the entry gets the local interface address and "Unknown"; a non-success
            // response instead gives "—" and "Unknown".
            try
            {
                var (ip, location) = await GetPublicIpAndLocationAsync();
                session.IpAddress = FormatIp(ip);
                session.Location = location;
            }
            catch
            {
                session.IpAddress = FormatIp(GetLocalIpAddress());
                session.Location = "Unknown";
            }
        });

        // Small delay to ensure UI updates
        await Task.Delay(200);
        return session;
    }

    private static string GetCurrentLoginType()
    {
        try
        {
            var authService = AuthenticationService.Instance;
            return authService.IsAuthenticated ? "Master" : "Master";
        }
        catch (Exception ex)
        {
        }
        return "Master";
    }

    private static string GetDeviceName()
    {
        try
        {
            // Returns the host name of the machine; failure to read it yields the generic label.
            return Environment.MachineName;
        }
        catch
        {
            return "Unknown Device";
        }
    }

    /// <summary>
    /// Tries the process cache, then the device-id.txt file in the app's roaming data folder, then
    /// a new 32-character upper-case GUID written to that file; a missing or blank file is replaced
    /// with a fresh ID.
    /// </summary>
    private static string GetDeviceId()
    {
        // Return cached value if available
        if (!string.IsNullOrEmpty(_cachedDeviceId))
        {
            return _cachedDeviceId;
        }

        try
        {
            // Store device ID in app data folder for persistence
            var appDataPath = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
                GARVARIA.Domain.Branding.Brand.AppDataFolder);

            // CreateDirectory does nothing when the folder already exists, so this only matters
            // the first time.
            System.IO.Directory.CreateDirectory(appDataPath);
            var deviceIdFile = System.IO.Path.Combine(appDataPath, "device-id.txt");

            string deviceId;
            if (System.IO.File.Exists(deviceIdFile))
            {
                deviceId = System.IO.File.ReadAllText(deviceIdFile).Trim();
                if (string.IsNullOrWhiteSpace(deviceId))
                {
                    deviceId = Guid.NewGuid().ToString("N").ToUpperInvariant();
                    System.IO.File.WriteAllText(deviceIdFile, deviceId);
                }
            }
            else
            {
                deviceId = Guid.NewGuid().ToString("N").ToUpperInvariant();
                System.IO.File.WriteAllText(deviceIdFile, deviceId);
            }

            // After a successful read or write the file is not touched again in this process.
            _cachedDeviceId = deviceId;
            return deviceId;
        }
        catch
        {
            // Fallback: generate a new ID if storage fails
            if (_cachedDeviceId == null)
            {
                // When storage fails the ID lives only in memory, so each process run gets a
                // different one.
                _cachedDeviceId = Guid.NewGuid().ToString("N").ToUpperInvariant();
            }
            return _cachedDeviceId;
        }
    }

    /// <summary>
    /// Reports the host OS, checked as macOS, Windows, then Linux; any other platform gets plain
    /// "Desktop".
    /// </summary>
    private static string GetPlatformType()
    {
        if (RIO.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
            return "Desktop — macOS";
        if (RIO.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            return "Desktop — Windows";
        if (RIO.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
            return "Desktop — Linux";

        return "Desktop";
    }

    /// <summary>
    /// Combines the runtime's OS description with the OS architecture name in parentheses, such as
    /// "&lt;description&gt; (Arm64)".
    /// </summary>
    private static string GetOperatingSystemInfo()
    {
        try
        {
            var osDesc = System.Runtime.InteropServices.RuntimeInformation.OSDescription;
            var totalMemory = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString();

            return $"{osDesc} ({totalMemory})";
        }
        catch
        {
            return "Unknown OS";
        }
    }

    private static string GetAppVersion()
    {
        try
        {
            var version = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version;
            // Uses Major.Minor.Build and drops Revision; a missing entry assembly or version gives
            // "v1.0.0".
            return version != null ? $"v{version.Major}.{version.Minor}.{version.Build}" : "v1.0.0";
        }
        catch
        {
            return "v1.0.0";
        }
    }


    /// <summary>
    /// Chooses a glyph by host OS in the same order as GetPlatformType; the macOS value is a
    /// private-use code point that renders only with fonts that define it.
    /// </summary>
    private static string GetDeviceIcon()
    {
        if (RIO.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
            return "\uF8FF"; // Apple logo
        if (RIO.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            return "🪟"; // Windows icon
        if (RIO.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
            return "🐧"; // Penguin emoji
        return "💻";
    }

    /// <summary>
    /// Queries the geolocation service without an IP, so it reports the caller's public address as
    /// seen from outside. Only a success status returns data; other statuses give "—" and
    /// "Unknown", while network and parse errors propagate to the caller's catch.
    /// </summary>
    private static async Task<(string IpAddress, string Location)> GetPublicIpAndLocationAsync()
    {
        using (var httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(5) })
        {
            // Get public IP address
            var ipResponse = await httpClient.GetStringAsync("http://ip-api.com/json/?fields=query,city,country,isp,status");

            using var document = JsonDocument.Parse(ipResponse);
            var root = document.RootElement;

            if (root.TryGetProperty("status", out var status) && status.GetString() == "success")
            {
                var ipAddress = root.TryGetProperty("query", out var query) ? query.GetString() ?? "—" : "—";
                var city = root.TryGetProperty("city", out var cityElement) ? cityElement.GetString() ?? "" : "";
                var country = root.TryGetProperty("country", out var countryElement) ? countryElement.GetString() ?? "" : "";
                // Same city-and-country rule as the remote lookup.
                var location = !string.IsNullOrEmpty(city) ? $"{city}, {country}" : country;

                return (ipAddress, location);
            }
        }

        return ("—", "Unknown");
    }

    /// <summary>
    /// Connecting a UDP socket sends no packets but makes the OS pick the local interface that
    /// would route to the target, whose address is then read from LocalEndPoint; any failure
    /// returns the loopback address.
    /// </summary>
    private static string GetLocalIpAddress()
    {
        try
        {
            using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                socket.Connect(ApiIpv4Target, 80);
                if (socket.LocalEndPoint is System.Net.IPEndPoint endPoint)
                {
                    return endPoint.Address.ToString();
                }
            }
        }
        catch
        {
        }

        return "127.0.0.1";
    }

    /// <summary>
    /// Returns true once the disconnect call completes without throwing, and false when there is no
    /// authenticated client or the call fails.
    /// </summary>
    public async Task<bool> TerminateSessionAsync(string sessionId)
    {
        try
        {
            BriveTra.Client.TradeClient.BriveTraClient? client = BriveTraClientService.Instance.Client;
            if (client == null || !client.IsAuthenticated)
            {
                return false;
            }

            await client.Account.DisconnectClientSessionV2Async(sessionId);
            return true;
        }
        catch (Exception ex)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns true only if every disconnect call succeeded; one failure does not stop the
    /// remaining attempts.
    /// </summary>
    public async Task<bool> TerminateAllOtherSessionsAsync()
    {
        try
        {
            BriveTra.Client.TradeClient.BriveTraClient? client = BriveTraClientService.Instance.Client;
            if (client == null || !client.IsAuthenticated)
            {
                return false;
            }

            var sessions = await client.Account.GetClientSessionsV2Async(1, 50);

            DateTime? currentLoginUtc = client.Session.LoginTime;
            ClientSessionDto? currentMatch = null;
            // This uses the same nearest-login-time rule as GetActiveSessionsAsync, so the session
            // kept here is the one shown as current on screen. Internal transport sessions are left
            // out of the match only, so they are disconnected as well.
            if (currentLoginUtc != null)
            {
                currentMatch = sessions
                    .Where(s => !IsInternalTransportSession(s.SessionType))
                    .Where(s => s.IsActive)
                    .OrderBy(s => Math.Abs((s.LoginTime - currentLoginUtc.Value).TotalSeconds))
                    .FirstOrDefault();
            }

            int failures = 0;
            // Inactive sessions are never disconnected; with no current match, every active
            // session, including this one, is targeted.
            foreach (var remote in sessions.Where(s => s.IsActive))
            {
                if (currentMatch != null && remote.SessionId == currentMatch.SessionId)
                {
                    continue;
                }

                try
                {
                    await client.Account.DisconnectClientSessionV2Async(remote.SessionId.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
                catch (Exception inner)
                {
                    failures++;
                }
            }

            // A failure while reading the client or fetching the session list goes to the outer
            // catch and also returns false.
            return failures == 0;
        }
        catch (Exception ex)
        {
            return false;
        }
    }
}
