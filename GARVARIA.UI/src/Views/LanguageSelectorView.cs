using System.Collections.Generic;
using System.Threading.Tasks;
using GARVARIA.UI.Services;

namespace GARVARIA.UI.Views;

/// <summary>
/// Reads a language's texts for the language-change confirmation, before the switch is made.
/// </summary>
public static class LanguageSelectorView
{
    public static Task<Dictionary<string, string>> LoadLanguageStringsAsync(string languageCode) =>
        LocalizationService.Instance.LoadLanguageStringsAsync(languageCode);
}
