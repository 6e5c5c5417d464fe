using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform;

namespace GARVARIA.UI.Helpers;

/// <summary>
/// Keeps a child <see cref="Window"/> above the main app window (pinned,
/// non-modal windows opened with <c>Show(Window)</c>).
/// </summary>
public static class WindowPinningHelper
{
    /// <summary>
    /// Opens a pinned child of the current classic-desktop main window, or shows it
    /// on its own when there is no other main window.
    /// </summary>
    public static void ShowPinnedToMain(this Window child)
    {
        if (child == null)
            return;

        var main = GetMainWindow();
        // The main window cannot pin to itself, and with no desktop lifetime there is no owner.
        if (main == null || ReferenceEquals(main, child))
        {
            try { child.Show(); }
            catch { }
            return;
        }

        try
        {
            // Follow handler is wired before Show so the first move is caught.
            AttachFollowMainWindow(child, main);
            child.Show(main);
        }
        catch
        {
            // When owned show fails, a plain Show still displays the window; any error there is
            // dropped.
            try { child.Show(); } catch { }
        }
    }

    /// <summary>
    /// Moves the child along with the main window when the main window moves
    /// to another screen.
    /// </summary>
    public static void AttachFollowMainWindow(Window child, Window main)
    {
        if (child == null || main == null || ReferenceEquals(child, main))
            return;

        Screen? lastScreen = null;
        // Screen lookup can throw before the window is shown; null then means the first move only
        // records the screen.
        try { lastScreen = main.Screens?.ScreenFromWindow(main); }
        catch { }

        EventHandler<PixelPointEventArgs>? onMainPosition = null;
        onMainPosition = (_, _) =>
        {
            try
            {
                var current = main.Screens?.ScreenFromWindow(main);
                if (current == null)
                    return;

                if (lastScreen == null)
                {
                    lastScreen = current;
                    return;
                }

                // Same screen or same origin means no jump across screens, so the child stays
                // where it is.
                if (ReferenceEquals(current, lastScreen)
                    || current.Bounds.Position == lastScreen.Bounds.Position)
                    return;

                var dx = current.Bounds.Position.X - lastScreen.Bounds.Position.X;
                var dy = current.Bounds.Position.Y - lastScreen.Bounds.Position.Y;
                // Shifts by the screen origin offset, e.g. from (0,0) to (1920,0) moves the child
                // 1920 px right.
                child.Position = new PixelPoint(child.Position.X + dx, child.Position.Y + dy);
                lastScreen = current;
            }
            catch
            {
            }
        };

        main.PositionChanged += onMainPosition;

        // Unhooks on child close so main does not hold the child through the handler.
        child.Closed += (_, _) =>
        {
            try { main.PositionChanged -= onMainPosition; }
            catch { }
        };
    }

    public static Window? GetMainWindow()
        => (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
}
