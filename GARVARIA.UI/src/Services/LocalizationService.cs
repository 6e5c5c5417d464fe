using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Platform;
using GARVARIA.Domain;
using GARVARIA.Domain.Branding;

namespace GARVARIA.UI.Services;

/// <summary>
/// The texts of the user interface in the language the user picked (View → Languages). Each
/// language is a flat JSON file of key → text under Assets/Lang; a key missing from a language
/// falls back to English, then to the key itself. The choice is kept in the user's settings
/// folder and read again at the next start.
/// </summary>
public sealed class LocalizationService
{
    private static readonly Lazy<LocalizationService> _lazy = new(() => new LocalizationService());

    /// <summary>
    /// Language code → (name shown in English, name in the language itself, written right to left).
    /// </summary>
    public static IReadOnlyDictionary<string, (string displayName, string nativeName, bool isRightToLeft)> SupportedLanguages { get; } =
        new Dictionary<string, (string, string, bool)>
        {
            ["en"] = ("English", "English", false),
            ["fr"] = ("French", "Français", false),
            ["es"] = ("Spanish", "Español", false),
            ["ar"] = ("Arabic", "العربية", true),
            ["fa"] = ("Persian", "فارسی", true),
            ["zh"] = ("Chinese", "中文", false),
            ["pt"] = ("Portuguese", "Português", false),
            ["ru"] = ("Russian", "Русский", false),
            ["he"] = ("Hebrew", "עברית", true),
            ["hi"] = ("Hindi", "हिन्दी", false),
            ["ja"] = ("Japanese", "日本語", false),
            ["ur"] = ("Urdu", "اردو", true)
        };

    private readonly Dictionary<string, Dictionary<string, string>> _cache = new(StringComparer.OrdinalIgnoreCase);

    private LocalizationService()
    {
        var saved = ReadSavedLanguage();
        CurrentLanguage = saved != null && SupportedLanguages.ContainsKey(saved) ? saved : "en";
    }

    public static LocalizationService Instance => _lazy.Value;

    public string CurrentLanguage { get; private set; }

    public bool IsRightToLeft => SupportedLanguages.TryGetValue(CurrentLanguage, out var info) && info.isRightToLeft;

    public string this[string key] => Translate(key);

    public string Translate(string key) => TranslateInLanguage(CurrentLanguage, key);

    public string TranslateInLanguage(string languageCode, string key)
    {
        if (Strings(languageCode).TryGetValue(key, out var text) && !string.IsNullOrWhiteSpace(text))
            return text;
        if (Strings("en").TryGetValue(key, out var english) && !string.IsNullOrWhiteSpace(english))
            return english;
        return key;
    }

    /// <summary>
    /// Switches the language; an unsupported code is ignored.
    /// </summary>
    public void SetLanguage(string languageCode)
    {
        if (!SupportedLanguages.ContainsKey(languageCode) || languageCode == CurrentLanguage)
            return;

        CurrentLanguage = languageCode;
        SaveLanguage(languageCode);
    }

    /// <summary>
    /// The texts of one language as they stand in its file (no English fallback); empty when the
    /// language has no file.
    /// </summary>
    public Task<Dictionary<string, string>> LoadLanguageStringsAsync(string languageCode) =>
        Task.FromResult(new Dictionary<string, string>(Strings(languageCode)));

    private Dictionary<string, string> Strings(string languageCode)
    {
        lock (_cache)
        {
            if (_cache.TryGetValue(languageCode, out var strings))
                return strings;

            strings = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                var uri = new Uri(AvaresHelper.Avares($"Assets/Lang/{languageCode}.json"));
                if (AssetLoader.Exists(uri))
                {
                    using var stream = AssetLoader.Open(uri);
                    strings = JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? strings;
                }
            }
            catch (Exception)
            {
                // A broken language file leaves that language on the English texts.
            }

            _cache[languageCode] = strings;
            return strings;
        }
    }

    private static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), Brand.AppDataFolder, "Config", "language.txt");

    private static string? ReadSavedLanguage()
    {
        try
        {
            return File.Exists(SettingsPath) ? File.ReadAllText(SettingsPath).Trim() : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static void SaveLanguage(string languageCode)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, languageCode);
        }
        catch (Exception)
        {
        }
    }
}
