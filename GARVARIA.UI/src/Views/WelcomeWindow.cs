using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GARVARIA.Domain.Branding;
using GARVARIA.Infrastructure.Services;

namespace GARVARIA.UI.Views;

/// <summary>
/// The welcome page: greets the signed-in user, says what the platform does and links to the
/// brand's website and web terminal when the brand has them.
/// </summary>
public class WelcomeWindow : Window
{
    public WelcomeWindow()
    {
        Title = "Welcome";
        Width = 520;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var auth = AuthenticationService.Instance;
        var greeting = auth.IsAuthenticated && !string.IsNullOrWhiteSpace(auth.FullName)
            ? $"Welcome, {auth.FullName}"
            : "Welcome to " + Brand.DisplayName;

        var panel = new StackPanel { Margin = new Thickness(24), Spacing = 10 };
        panel.Children.Add(new TextBlock { Text = greeting, FontSize = 20, FontWeight = FontWeight.Bold });
        panel.Children.Add(new TextBlock { Text = Brand.Tagline, TextWrapping = TextWrapping.Wrap });

        var links = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        AddLink(links, "Visit our website", Brand.Website);
        AddLink(links, "Open WebTrader", Brand.WebTraderUrl);
        if (links.Children.Count > 0)
            panel.Children.Add(links);

        var close = new Button { Content = "Close", HorizontalAlignment = HorizontalAlignment.Right, Padding = new Thickness(20, 4), Margin = new Thickness(0, 12, 0, 0) };
        close.Click += (_, _) => Close();
        panel.Children.Add(close);

        Content = panel;
    }

    private static void AddLink(Panel panel, string caption, string url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return;
        var button = new Button { Content = caption, Padding = new Thickness(10, 4) };
        button.Click += (_, _) =>
        {
            try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); }
            catch { }
        };
        panel.Children.Add(button);
    }
}
