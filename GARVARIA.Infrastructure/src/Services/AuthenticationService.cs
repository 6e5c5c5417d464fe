using BriveTra.Core.Models.Account.Authentication;
using BriveTra.Core.Models.Account.Profile;
using BriveTra.Core.Models.ValueObject;

namespace GARVARIA.Infrastructure.Services;

/// <summary>
/// Service لإدارة حالة تسجيل الدخول (Singleton)
/// - حفظ بيانات المستخدم بعد تسجيل الدخول
/// - تسجيل الخروج
/// - التحقق من حالة تسجيل الدخول
/// - معلومات المستخدم الحالي
/// </summary>
public class AuthenticationService
{
    private static AuthenticationService? _instance;
    private LoginResponse? _loginData;
    private DateTime? _loginTime;
    private string? _savedPassword; // For auto-relogin
    private string? _savedUsername; // For auto-relogin

    private AuthenticationService() { }

    /// <summary>
    /// الحصول على النسخة الوحيدة من AuthenticationService
    /// </summary>
    public static AuthenticationService Instance => _instance ??= new AuthenticationService();

    #region Properties

    /// <summary>
    /// هل المستخدم مسجل الدخول؟
    /// </summary>
    public bool IsAuthenticated { get; private set; }

    /// <summary>
    /// بيانات العميل الحالي
    /// </summary>
    public Client? CurrentClient => _loginData?.Client;

    /// <summary>
    /// معرف المستخدم
    /// </summary>
    public ClientId? UserId => _loginData?.Client?.Id;

    /// <summary>
    /// اسم المستخدم
    /// </summary>
    public string? UserName => _loginData?.Client?.UserName;

    /// <summary>
    /// الاسم الكامل
    /// </summary>
    public string? FullName => _loginData?.Client?.FullName;

    /// <summary>
    /// هل الحساب يسمح بالتداول؟
    /// </summary>
    public bool IsTradingAllowed => IsAuthenticated && _loginData?.Client?.ReadOnly == false;

    /// <summary>
    /// Token المصادقة
    /// </summary>
    public string? Token => _loginData?.Token;

    /// <summary>
    /// RefreshToken (Optional)
    /// </summary>
    public string? RefreshToken => _loginData?.RefreshToken;

    /// <summary>
    /// مدة صلاحية Token (بالدقائق)
    /// </summary>
    public int TokenExpiry => _loginData?.TokenExpiry ?? 0;

    /// <summary>
    /// GMT Offset
    /// </summary>
    public TimeSpan GmtOffset => ParseOffset(_loginData?.GmtOffset);

    /// <summary>
    /// GMT Offset للسيرفر
    /// </summary>
    public TimeSpan ServerGmtOffset => ParseOffset(_loginData?.ServerGmtOffset);

    /// <summary>
    /// The login reply carries the offsets as text such as "03:00:00"; missing or unreadable is zero.
    /// </summary>
    private static TimeSpan ParseOffset(string? offset) =>
        TimeSpan.TryParse(offset?.TrimStart('+'), System.Globalization.CultureInfo.InvariantCulture, out var value)
            ? value
            : TimeSpan.Zero;

    /// <summary>
    /// هل الأخبار مفعلة؟
    /// </summary>
    public bool EnableNews => _loginData?.EnableNews ?? false;

    /// <summary>
    /// محتوى السلايدر للأخبار
    /// </summary>
    public string? SliderNewsContent => _loginData?.SliderNewsContent;

    /// <summary>
    /// محتوى شريط الأخبار الخاص بالعميل
    /// </summary>
    public string? PrivateSliderNewsContent => _loginData?.PrivateSliderNewsContent;

    /// <summary>
    /// هل تم قبول شروط الاستخدام؟
    /// </summary>
    public bool IsTermsAccepted => _loginData?.IsTermsAccepted ?? false;

    /// <summary>
    /// هل يجب تغيير كلمة المرور؟
    /// </summary>
    public bool RequireChangePassword => _loginData?.RequireChangePassword ?? false;

    /// <summary>
    /// وقت آخر تسجيل دخول
    /// </summary>
    public DateTime? LastLoginTime => _loginData?.LastLoginTime;

    /// <summary>
    /// آخر وقت للتحديث (Tick)
    /// </summary>
    public DateTime? LastTickTime => _loginData?.LastTickTime;

    /// <summary>
    /// اسم الشركة
    /// </summary>
    public string? CompanyName => _loginData?.CompanyName;

    /// <summary>
    /// عدد الخانات العشرية للمبالغ
    /// </summary>
    public int DecimalPlacesForAmountFormatting => _loginData?.DecimalPlacesForAmountFormatting ?? 2;

    /// <summary>
    /// مدة انتظار ReQuote
    /// </summary>
    public TimeSpan ReQuoteTimeoutDuration => _loginData?.ReQuoteTimeoutDuration ?? TimeSpan.Zero;

    /// <summary>
    /// السيرفر المختار
    /// </summary>
    public string? SelectedServer { get; private set; }

    /// <summary>
    /// وقت تسجيل الدخول الحالي (للتحقق من انتهاء Token)
    /// </summary>
    public DateTime? CurrentLoginTime { get; private set; }

    /// <summary>
    /// آخر سيرفر متصل به (يبقى محفوظاً حتى بعد Logout)
    /// </summary>
    public string? LastKnownServer { get; private set; }

    /// <summary>
    /// علم إعادة تسجيل الدخول التلقائية (Anti-Loop)
    /// </summary>
    public bool IsReLogging { get; set; }

    #endregion

    #region Events

    /// <summary>
    /// حدث تغيير حالة تسجيل الدخول
    /// </summary>
    public event Action? OnAuthenticationChanged;

    /// <summary>
    /// حدث تحديث الـ Token (عند الـ Refresh في الخلفية)
    /// </summary>
    public event Action<LoginResponse>? OnTokenRefreshed;

    /// <summary>
    /// حدث نجاح تسجيل الدخول
    /// </summary>
    public event Action<LoginResponse>? OnLoginSucceeded;

    /// <summary>
    /// حدث فشل تسجيل الدخول — يُرسل سبب الفشل
    /// </summary>
    public event Action<string>? OnLoginFailed;

    /// <summary>
    /// حدث تسجيل الخروج
    /// </summary>
    public event Action? OnLogout;

    #endregion

    #region Methods

    /// <summary>
    /// تسجيل دخول ناجح - حفظ البيانات
    /// </summary>
    /// <param name="loginResponse">استجابة تسجيل الدخول</param>
    /// <param name="selectedServer">السيرفر المختار</param>
    public void Login(LoginResponse loginResponse, string selectedServer)
    {
        // A null response leaves any existing session unchanged.
        if (loginResponse == null)
            return;

        // The response is kept by reference, so UpdateToken and ApplyClientProfileUpdate later
        // change this same object.
        _loginData = loginResponse;
        SelectedServer = selectedServer;

        // حفظ السيرفر كـ "لاست سيرفر" (يبقى حتى بعد Logout)
        if (!string.IsNullOrEmpty(selectedServer))
        {
            // An empty server leaves the previous value in place, and Logout does not clear it.
            LastKnownServer = selectedServer;
        }

        // This is the start of the expiry window that IsTokenExpired, IsTokenNearExpiry and
        // GetTokenRemainingTime measure from. UpdateToken resets it.
        CurrentLoginTime = DateTime.UtcNow;
        IsAuthenticated = true;

        // With a blank token the session still counts as authenticated, but the API token is not
        // set and no events are raised.
        if (string.IsNullOrWhiteSpace(loginResponse.Token))
        {
            return;
        }

        RequestsApiService.SetAuthorizationToken(loginResponse.Token);

        LogLoginDetails(loginResponse);

        // Listeners of the general change event run before OnLoginSucceeded.
        OnAuthenticationChanged?.Invoke();
        OnLoginSucceeded?.Invoke(loginResponse);
    }

    /// <summary>
    /// طباعة تفاصيل تسجيل الدخول
    /// </summary>
    private void LogLoginDetails(LoginResponse loginResponse)
    {
    }

    /// <summary>
    /// تحديث بيانات الـ Token (في الخلفية)
    /// </summary>
    /// <param name="refreshResponse">استجابة الـ Refresh</param>
    public void UpdateToken(LoginResponse refreshResponse)
    {
        // A refresh arriving before login or after logout is ignored.
        if (refreshResponse == null || _loginData == null)
            return;

        // Only the three token fields are taken from the refresh. Client data, offsets and news
        // settings stay as they were at login.
        _loginData.Token = refreshResponse.Token;
        _loginData.RefreshToken = refreshResponse.RefreshToken;
        _loginData.TokenExpiry = refreshResponse.TokenExpiry;
        CurrentLoginTime = DateTime.UtcNow;

        if (string.IsNullOrWhiteSpace(refreshResponse.Token))
        {
            return;
        }

        RequestsApiService.SetAuthorizationToken(refreshResponse.Token);

        LogTokenRefreshDetails(refreshResponse);

        // Handlers receive the merged session data, not the bare refresh response.
        OnTokenRefreshed?.Invoke(_loginData);
    }

    /// <summary>
    /// طباعة تفاصيل تحديث الـ Token
    /// </summary>
    private void LogTokenRefreshDetails(LoginResponse refreshResponse)
    {
    }

    /// <summary>
    /// تسجيل الخروج - مسح جميع البيانات
    /// </summary>
    public void Logout()
    {
        // Saved credentials, LastKnownServer and IsReLogging are left untouched. State is cleared
        // before the events fire, so handlers see a signed-out service.
        _loginData = null;
        SelectedServer = null;
        CurrentLoginTime = null;
        IsAuthenticated = false;
        RequestsApiService.ClearAuthorizationToken();

        OnAuthenticationChanged?.Invoke();
        OnLogout?.Invoke();
    }

    /// <summary>
    /// إبلاغ الخدمات عن فشل تسجيل الدخول
    /// </summary>
    public void NotifyLoginFailed(string reason)
    {
        OnLoginFailed?.Invoke(reason);
    }

    /// <summary>
    /// الحصول على LoginResponse الكامل
    /// </summary>
    public LoginResponse? GetLoginData()
    {
        return _loginData;
    }

    /// <summary>
    /// Applies profile data received from the server so UI copies update without re-login,
    /// and raises <see cref="OnAuthenticationChanged"/> when the read-only state changes.
    /// </summary>
    public void ApplyClientProfileUpdate(ClientDTO? profile)
    {
        var client = _loginData?.Client;
        // A profile for a different client ID, or one arriving while signed out, is dropped.
        if (profile == null || client == null || !IsAuthenticated || client.Id != profile.Id)
            return;

        // This must be read before ReadOnly is overwritten below; afterwards the two values would
        // always match.
        var readOnlyChanged = client.ReadOnly != profile.ReadOnly;

        client.ReadOnly = profile.ReadOnly;
        client.ForceChangePassword = profile.ForceChangePassword;
        client.FirstName = profile.FirstName;
        client.SecondName = profile.SecondName;
        client.ThirdName = profile.ThirdName;
        client.LastName = profile.LastName;
        client.UserName = profile.UserName;
        client.Phone = profile.Phone;
        client.Fax = profile.Fax;
        client.Mobile = profile.Mobile;
        client.Email = profile.Email;
        client.Pob = profile.Pob;
        client.Country = profile.Country;
        client.City = profile.City;
        client.Address = profile.Address;
        client.FullName = profile.FullName;

        // Only a read-only change raises the event, since IsTradingAllowed depends on it. Name or
        // contact changes raise nothing.
        if (readOnlyChanged)
            OnAuthenticationChanged?.Invoke();
    }

    /// <summary>
    /// هل الـ Token منتهي الصلاحية؟
    /// </summary>
    public bool IsTokenExpired()
    {
        // Signed out or no login time counts as expired.
        if (!IsAuthenticated || CurrentLoginTime == null)
            return true;

        var now = DateTime.UtcNow;

        // حساب وقت انتهاء الـ Token
        var expiryTime = CurrentLoginTime.Value.AddMinutes(TokenExpiry);
        // Example: signed in at 10:00 UTC with TokenExpiry 30 gives expired from 10:30:00
        // inclusive. With TokenExpiry 0 it is expired at once.
        var isExpired = now >= expiryTime;
        return isExpired;
    }

    /// <summary>
    /// هل الـ Token على وشك الانتهاء؟ (أقل من دقيقة واحدة)
    /// </summary>
    public bool IsTokenNearExpiry(int minutesBeforeExpiry = 1)
    {
        if (!IsAuthenticated || CurrentLoginTime == null)
            return true;

        var now = DateTime.UtcNow;
        var expiryTime = CurrentLoginTime.Value.AddMinutes(TokenExpiry);
        // With TokenExpiry 30 and the default of 1, this is true from 10:29. A value at or above
        // TokenExpiry makes it true immediately.
        var warningTime = expiryTime.AddMinutes(-minutesBeforeExpiry);
        var isNearExpiry = now >= warningTime;
        return isNearExpiry;
    }

    /// <summary>
    /// الوقت المتبقي لانتهاء الـ Token
    /// </summary>
    public TimeSpan? GetTokenRemainingTime()
    {
        if (!IsAuthenticated || CurrentLoginTime == null)
            return null;

        var expiryTime = CurrentLoginTime.Value.AddMinutes(TokenExpiry);
        var remaining = expiryTime - DateTime.UtcNow;
        // This is clamped so an expired token reports zero, never a negative span. Null means only
        // "not signed in".
        return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
    }

    /// <summary>
    /// حفظ بيانات الدخول التلقائي
    /// </summary>
    public void SetCredentials(string? username, string? password)
    {
        _savedUsername = username;
        _savedPassword = password;
    }

    /// <summary>
    /// استرجاع بيانات الدخول المحفوظة
    /// </summary>
    public (string? username, string? password) GetCredentials()
    {
        return (_savedUsername, _savedPassword);
    }
    #endregion
}
