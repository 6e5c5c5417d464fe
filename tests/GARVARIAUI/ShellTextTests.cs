using Avalonia.Headless.XUnit;
using GARVARIA.UI.Services;
using Xunit;

namespace Tests.GARVARIAUI;

[Collection("GARVARIAUI")]
public class ShellTextTests
{
    [AvaloniaFact]
    public void Texts_come_from_the_language_then_english_then_the_key()
    {
        var localization = LocalizationService.Instance;
        Assert.Equal("Fichier", localization.TranslateInLanguage("fr", "File"));
        // Japanese has no file of its own yet: its texts are the English ones.
        Assert.Equal("Data Window", localization.TranslateInLanguage("ja", "DataWindow"));
        Assert.Equal("No.Such.Key", localization.TranslateInLanguage("fr", "No.Such.Key"));
    }
}
