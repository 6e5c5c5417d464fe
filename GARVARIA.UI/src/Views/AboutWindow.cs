using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GARVARIA.Application.Update;
using GARVARIA.Domain.Branding;

namespace GARVARIA.UI.Views;

/// <summary>
/// Help → About: product name, version, the brand's tagline, legal name and copyright, and the
/// brand's website when it has one.
/// </summary>
public class AboutWindow : Window
{
    public AboutWindow()
    {
        Title = "About " + Brand.DisplayName;
        Width = 460;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var version = string.IsNullOrWhiteSpace(Brand.Version) ? UpdateService.Instance.CurrentVersion.ToString() : Brand.Version;

        var panel = new StackPanel { Margin = new Thickness(24), Spacing = 8 };
        panel.Children.Add(new TextBlock { Text = Brand.DisplayName, FontSize = 20, FontWeight = FontWeight.Bold });
        panel.Children.Add(new TextBlock { Text = "Version " + version, Opacity = 0.8 });
        panel.Children.Add(new TextBlock { Text = Brand.Tagline, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) });
        panel.Children.Add(new TextBlock { Text = Brand.LegalName, Opacity = 0.8 });
        panel.Children.Add(new TextBlock { Text = Brand.Copyright, Opacity = 0.8 });

        if (!string.IsNullOrWhiteSpace(Brand.Website))
        {
            var website = new Button { Content = Brand.Website, Padding = new Thickness(4, 2), HorizontalAlignment = HorizontalAlignment.Left };
            website.Click += (_, _) =>
            {
                try { Process.Start(new ProcessStartInfo { FileName = Brand.Website, UseShellExecute = true }); }
                catch { }
            };
            panel.Children.Add(website);
        }

        var ok = new Button { Content = "OK", HorizontalAlignment = HorizontalAlignment.Right, Padding = new Thickness(20, 4), Margin = new Thickness(0, 12, 0, 0) };
        ok.Click += (_, _) => Close();
        panel.Children.Add(ok);

        Content = panel;
    }
}
