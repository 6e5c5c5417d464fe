using Avalonia;
using Avalonia.Headless;

// The program's own App (its styles and container) under Avalonia's headless platform, for
// every [AvaloniaFact] of the test assembly.
[assembly: AvaloniaTestApplication(typeof(Tests.GARVARIAUI.HeadlessApp))]
// One Application for the whole run, as in the program: App.Services is process-wide, and the
// timers of its singletons (Market Watch, trade panel) post to Dispatcher.UIThread from pool
// threads; a per-test reset let such a post make a dispatcher without the headless platform.
[assembly: Avalonia.Headless.AvaloniaTestIsolation(Avalonia.Headless.AvaloniaTestIsolationLevel.PerAssembly)]

namespace Tests.GARVARIAUI;

public static class HeadlessApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<GARVARIA.UI.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
