using Avalonia;
using Avalonia.Headless;

// The program's own App (its styles and container) under Avalonia's headless platform, for
// every [AvaloniaFact] of the test assembly.
[assembly: AvaloniaTestApplication(typeof(Tests.GARVARIAUI.HeadlessApp))]

namespace Tests.GARVARIAUI;

public static class HeadlessApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<GARVARIA.UI.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
