using System;
using System.IO;
using System.Text.Json;
using Avalonia;
using GARVARIA.Domain;
using GARVARIA.Domain.Branding;
using GARVARIA.Domain.Interface;

namespace GARVARIA.Infrastructure.Services;

public class ThemeService : IThemeService
{
    private static ThemeService? _instance;
    public static ThemeService Instance => _instance ??= new ThemeService();

    public event Action? ThemeChanged;

    private bool _isApplyingTheme;
    private bool _isDarkMode;

    public bool IsDarkMode
    {
        get => _isDarkMode;
        private set
        {
            // Raised only when the resolved value actually changes.
            if (_isDarkMode != value)
            {
                _isDarkMode = value;
                ThemeChanged?.Invoke();
            }
        }
    }

    private ThemeMode _currentMode;
    /// <summary>The user's explicit mode choice (Dark/Light/System). Distinct from
    /// the resolved <see cref="IsDarkMode"/>, which collapses System to a bool.</summary>
    public ThemeMode CurrentMode
    {
        get => _currentMode;
        private set => _currentMode = value;
    }

    public string GetDefaultTextColor() => IsDarkMode ? "#E6EDF3" : "#000000";
    public string GetGreenColor() => "#26A69A";
    public string GetRedColor() => "#EF5350";

    /// <summary>
    /// Loads the saved theme setting. Returns true if the saved theme's resolved
    /// appearance is dark. <see cref="CurrentMode"/> holds the full 3-way choice.
    /// </summary>
    public bool LoadSavedTheme()
    {
        try
        {
            // A missing file, unreadable JSON or a file containing null all fall through to Light.
            if (File.Exists(SettingsFilePath))
            {
                var json = File.ReadAllText(SettingsFilePath);
                var settings = JsonSerializer.Deserialize<ThemeSettings>(json);
                if (settings != null)
                {
                    // Support both the new 3-way Mode and the legacy IsDarkMode bool.
                    if (settings.Mode.HasValue)
                    {
                        // With Mode present, the returned flag is the resolved value saved last
                        // time. For System, InitializeWithSavedTheme replaces it with the current
                        // OS reading. This method sets only _currentMode, never _isDarkMode.
                        _currentMode = settings.Mode.Value;
                        return settings.IsDarkMode;
                    }
                    _currentMode = settings.IsDarkMode ? ThemeMode.Dark : ThemeMode.Light;
                    return settings.IsDarkMode;
                }
            }
        }
        catch (Exception)
        {
            // Best-effort: fall back to the default theme below.
        }

        _currentMode = ThemeMode.Light; // Light is the default.
        return false;
    }

    private void SaveTheme()
    {
        try
        {
            // Ensure directory exists
            if (!Directory.Exists(SettingsFolder))
                Directory.CreateDirectory(SettingsFolder);

            // The resolved flag is written alongside the mode. LoadSavedTheme returns that flag,
            // and derives the mode from it when Mode is absent.
            var settings = new ThemeSettings { IsDarkMode = IsDarkMode, Mode = _currentMode };
            var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(SettingsFilePath, json);
        }
        catch (Exception)
        {
            // Best-effort: the theme is already applied in-session; persisting it
            // (convenience) must not interrupt the theme switch.
        }
    }

    /// <summary>
    /// From System mode, this forces the opposite of the resolved appearance and leaves System. A
    /// dark OS in System mode becomes forced Light.
    /// </summary>
    public void ToggleTheme() => SetTheme(!IsDarkMode);

    /// <summary>
    /// Boolean convenience: Dark when <paramref name="isDark"/>, otherwise
    /// Light. Preserved so non-settings callers keep a simple two-way control.
    /// </summary>
    public void SetTheme(bool isDark) => SetMode(isDark ? ThemeMode.Dark : ThemeMode.Light);

    /// <summary>
    /// Applies an explicit <see cref="ThemeMode"/>. <see cref="ThemeMode.Auto"/>
    /// resolves the OS appearance now and subscribes to OS changes; forced
    /// Dark/Light unsubscribes and ignores the OS.
    /// </summary>
    public void SetMode(ThemeMode mode)
    {
        _currentMode = mode;

        if (mode == ThemeMode.Auto)
        {
            // Resolve now AND track OS changes while still in System mode.
            bool osIsDark = DetectOsIsDarkMode();
            // The field is written directly, bypassing the property's event, so ThemeChanged is
            // raised exactly once at the end, even when the resolved value is unchanged. For
            // example, switching from Dark to System on a dark OS still raises it once.
            _isDarkMode = osIsDark;
            SubscribeToOsThemeChanges();
        }
        else
        {
            // Forced Dark/Light: ignore the OS, don't track it.
            UnsubscribeFromOsThemeChanges();
            _isDarkMode = mode == ThemeMode.Dark;
        }

        ApplyTheme();
        SaveTheme();
        // Raised after _isDarkMode is set, so handlers that read IsDarkMode, such as the icon
        // folder lookup, already see the new value.
        ThemeChanged?.Invoke();
    }

    /// <summary>
    /// Reads the platform's current light/dark preference. Defaults to Dark when
    /// the platform settings are unavailable (keeps the app's historical dark
    /// default rather than flashing light).
    /// </summary>
    private static bool DetectOsIsDarkMode()
    {
        try
        {
            var settings = Avalonia.Application.Current?.PlatformSettings;
            if (settings != null)
            {
                return settings.GetColorValues().ThemeVariant
                    == Avalonia.Platform.PlatformThemeVariant.Dark;
            }
        }
        catch (Exception)
        {
            // Best-effort: fall back to the dark default below.
        }
        return true; // Unavailable → keep the historical dark default.
    }

    private bool _subscribedToOsTheme;

    /// <summary>
    /// Subscribe to live OS theme changes (System mode only). Guarded so we never
    /// double-subscribe, and resolved to the UI thread for the handler.
    /// </summary>
    private void SubscribeToOsThemeChanges()
    {
        if (_subscribedToOsTheme)
            return;
        try
        {
            var settings = Avalonia.Application.Current?.PlatformSettings;
            if (settings != null)
            {
                settings.ColorValuesChanged += OnPlatformColorValuesChanged;
                // Set only after a successful subscription, so when no Application exists yet, a
                // later call tries again.
                _subscribedToOsTheme = true;
            }
        }
        catch (Exception)
        {
            // Best-effort OS theme tracking. Ignore failures.
        }
    }

    private void UnsubscribeFromOsThemeChanges()
    {
        if (!_subscribedToOsTheme)
            return;
        try
        {
            var settings = Avalonia.Application.Current?.PlatformSettings;
            if (settings != null)
            {
                settings.ColorValuesChanged -= OnPlatformColorValuesChanged;
                // Stays set when platform settings are unavailable, so a later call retries the
                // removal.
                _subscribedToOsTheme = false;
            }
        }
        catch (Exception)
        {
            // Best-effort OS theme tracking. Ignore failures.
        }
    }

    /// <summary>
    /// Fires on the platform thread when the OS theme changes. Only reacts while
    /// in System mode (forced Dark/Light ignore OS changes) and resolves onto the
    /// UI thread before reapplying the stylesheet.
    /// </summary>
    private void OnPlatformColorValuesChanged(object? sender, Avalonia.Platform.PlatformColorValues e)
    {
        if (_currentMode != ThemeMode.Auto)
            return;
        // Read on the platform thread and captured for the posted callback.
        var osIsDark = e.ThemeVariant == Avalonia.Platform.PlatformThemeVariant.Dark;

        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // Checked again on the UI thread because SetMode may switch to a forced mode between
            // the post and this callback.
            if (_currentMode != ThemeMode.Auto)
                return;
            // Goes through the property, so ThemeChanged fires only if the OS change flips the
            // resolved value, and it fires before ApplyTheme.
            IsDarkMode = osIsDark;
            ApplyTheme();
            SaveTheme();
        });
    }

    private void ApplyTheme()
    {
        // Safety check - need Application.Current
        if (Avalonia.Application.Current == null) return;

        // Prevent re-entrancy to avoid stack overflow during theme switching
        if (_isApplyingTheme) return;

        try
        {
            _isApplyingTheme = true;

            var app = Avalonia.Application.Current;

            // ALWAYS set RequestedThemeVariant first - this triggers Avalonia's
            // built-in ThemeDictionaries lookup for FluentTheme resources
            // This ensures ThemeDictionaries.Dark/Light are properly applied
            // for all DockFluentTheme controls (DockFloatingWindow, DockPane, etc.)
            app.RequestedThemeVariant = IsDarkMode
                ? Avalonia.Styling.ThemeVariant.Dark
                : Avalonia.Styling.ThemeVariant.Light;

            // Remove existing TradingPlatformStyles include (we'll add the correct one)
            var tradingStyleIncludes = new System.Collections.Generic.List<Avalonia.Styling.IStyle>();
            // Matches are collected first and removed in a second loop, so app.Styles is not
            // modified while it is being enumerated.
            foreach (var style in app.Styles)
            {
                if (style is Avalonia.Markup.Xaml.Styling.StyleInclude include)
                {
                    // Both the light and dark file names contain "TradingPlatformStyles", so
                    // whichever include was added earlier is removed.
                    if ((include.Source?.ToString() ?? "").Contains("TradingPlatformStyles"))
                    {
                        tradingStyleIncludes.Add(style);
                    }
                }
            }

            foreach (var style in tradingStyleIncludes)
            {
                app.Styles.Remove(style);
            }

            // Get the owning application assembly at runtime so the avares path works
            // whether or not the desktop's AssemblyName is "BrameVoGUI".
            var appAssmName = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name ?? Brand.Product;

            // Add TradingPlatformStyles inline (avoid circular dependency by not relying on XAML reference)
            var tradingStyleUri = IsDarkMode
                ? new System.Uri($"avares://{appAssmName}/Styles/TradingPlatformStylesDarkMode.axaml")
                : new System.Uri($"avares://{appAssmName}/Styles/TradingPlatformStyles.axaml");

            var tradingStyle = new Avalonia.Markup.Xaml.Styling.StyleInclude(new System.Uri($"avares://{appAssmName}/"))
            {
                Source = tradingStyleUri
            };

            // Insert after DockFluentTheme but before other custom styles
            // This ensures DockFluentTheme base styles load first, then our overrides
            int insertIndex = 0;
            // The include goes just after the first style whose ToString contains
            // "DockFluentTheme". With no match, it goes to position 0.
            for (int i = 0; i < app.Styles.Count; i++)
            {
                if (app.Styles[i]?.ToString()?.Contains("DockFluentTheme") == true)
                {
                    insertIndex = i + 1;
                    break;
                }
            }

            app.Styles.Insert(insertIndex, tradingStyle);
        }
        finally
        {
            _isApplyingTheme = false;
        }
    }

    /// <summary>
    /// Synchronous initialization - does NOT apply theme immediately.
    /// Theme is applied later via ApplyThemeDeferred after Application.Current is available.
    /// </summary>
    public void Initialize(bool isDark = false)
    {
        // Sets the fields only. It applies no styles, raises no event, reads no file and never
        // selects System mode.
        _isDarkMode = isDark;
        _currentMode = isDark ? ThemeMode.Dark : ThemeMode.Light;
    }

    /// <summary>
    /// Applies the current theme. Called deferred after Application.Current is available.
    /// </summary>
    public void ApplyThemeDeferred()
    {
        // ApplyTheme does nothing while Application.Current is null, so this must run after the
        // application exists.
        ApplyTheme();
    }

    public void InitializeWithSavedTheme()
    {
        // The returned flag is ignored. Only _currentMode from the file is used, and _isDarkMode
        // is recomputed below.
        LoadSavedTheme();

        // Resolve the saved mode: System tracks the OS (subscribing), forced
        // Dark/Light uses the stored flag without subscribing.
        if (_currentMode == ThemeMode.Auto)
        {
            _isDarkMode = DetectOsIsDarkMode();
            SubscribeToOsThemeChanges();
        }
        else
        {
            UnsubscribeFromOsThemeChanges();
            _isDarkMode = _currentMode == ThemeMode.Dark;
        }

        // Neither saves the settings nor raises ThemeChanged.
        ApplyTheme();
    }

    private static readonly string SettingsFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
        Brand.AppDataFolder);

    private static readonly string SettingsFilePath = Path.Combine(
        SettingsFolder,
        "theme-settings.json");

    private class ThemeSettings
    {
        public bool IsDarkMode { get; set; }
        // 3-way mode; null on settings written before the mode existed, in which
        // case IsDarkMode is the source of truth.
        public ThemeMode? Mode { get; set; }
    }
}
