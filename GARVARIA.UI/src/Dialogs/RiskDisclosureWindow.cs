using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GARVARIA.Domain.Branding;
using GARVARIA.UI.TextDisclaimer;

namespace GARVARIA.UI.Dialogs;

/// <summary>
/// Shows the Risk Disclosure text; closing it with the accept button (or the window's close)
/// counts as read.
/// </summary>
public class RiskDisclosureWindow : Window
{
    public RiskDisclosureWindow()
    {
        Title = "Risk Disclosure - " + Brand.DisplayName;
        Width = 640;
        Height = 560;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        this[!BackgroundProperty] = this.GetResourceObservable("RegisterWindowBgBrush").ToBinding();

        var paragraphs = new StackPanel { Spacing = 10 };
        foreach (var paragraph in RiskDisclosureText.Paragraphs)
        {
            var text = new TextBlock { Text = paragraph, TextWrapping = TextWrapping.Wrap, FontSize = 13 };
            text[!TextBlock.ForegroundProperty] = text.GetResourceObservable("RegisterTitleTextBrush").ToBinding();
            paragraphs.Children.Add(text);
        }

        var accept = new Button
        {
            Content = "I have read and accept",
            HorizontalAlignment = HorizontalAlignment.Right,
            Padding = new Thickness(18, 8),
            IsDefault = true
        };
        accept.Click += (_, _) => Close(true);

        var header = new TextBlock { Text = "Risk Disclosure", FontSize = 18, FontWeight = FontWeight.Bold };
        header[!TextBlock.ForegroundProperty] = header.GetResourceObservable("RegisterTitleTextBrush").ToBinding();

        var layout = new DockPanel { Margin = new Thickness(24) };
        DockPanel.SetDock(header, Avalonia.Controls.Dock.Top);
        DockPanel.SetDock(accept, Avalonia.Controls.Dock.Bottom);
        header.Margin = new Thickness(0, 0, 0, 12);
        accept.Margin = new Thickness(0, 16, 0, 0);
        layout.Children.Add(header);
        layout.Children.Add(accept);
        layout.Children.Add(new ScrollViewer { Content = paragraphs });
        Content = layout;
    }
}
