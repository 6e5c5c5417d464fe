using Avalonia.Controls.ApplicationLifetimes;
using GARVARIA.UI.Views;

namespace GARVARIA.UI.Services;

/// <summary>
/// Opens the welcome window (toolbar Welcome button), one at a time, over the main window.
/// </summary>
public sealed class WelcomeViewService
{
    public static WelcomeViewService Instance { get; } = new();

    private WelcomeWindow? _window;

    private WelcomeViewService()
    {
    }

    public void ShowWelcome()
    {
        if (_window != null)
        {
            _window.Activate();
            return;
        }

        _window = new WelcomeWindow();
        _window.Closed += (_, _) => _window = null;
        var owner = (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        if (owner != null)
            _window.Show(owner);
        else
            _window.Show();
    }
}
