/*
 * Returns the main window of a classic desktop lifetime cast to T, or null under any other
 * lifetime or a mismatched type.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;

namespace GARVARIA.UI
{
    public static class ApplicationExtensions
    {
        public static T? GetMainView<T>(this Avalonia.Application app) where T : class
        {
            return (app.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow as T;
        }
    }
}
