using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GARVARIA.Domain.DTOs;
using GARVARIA.UI.ViewModels.ToolWindow;

namespace GARVARIA.UI.Views.ToolWindow;

/// <summary>
/// The session cards of the Devices window: the current device, and each other session with its
/// Terminate button.
/// </summary>
public partial class DevicesWindow
{
    /// <summary>
    /// The current device gets no action, so it cannot be terminated from this card.
    /// </summary>
    private Control BuildCurrentDeviceItem(DeviceSessionDto? session) => BuildSessionCard(session, null);

    private Control BuildOtherSessionItem(DeviceSessionDto? session)
    {
        var terminate = new Button
        {
            Content = "Terminate",
            FontSize = 11,
            Padding = new Thickness(10, 3),
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Solid(0xFFDC2626)
        };
        terminate.Click += async (_, _) =>
        {
            // With no session or no DevicesViewModel as DataContext, the click does nothing.
            if (session != null && DataContext is DevicesViewModel vm)
            {
                // The button is disabled for the duration of the call, so repeated clicks cannot
                // send overlapping terminate requests for the same session.
                terminate.IsEnabled = false;
                await vm.TerminateSessionAsync(session.SessionId);
                terminate.IsEnabled = true;
            }
        };
        return BuildSessionCard(session, terminate);
    }

    private static Control BuildSessionCard(DeviceSessionDto? session, Control? action)
    {
        // A null session renders as an empty panel instead of a card.
        if (session == null)
            return new Panel();

        var lines = new StackPanel { Spacing = 2 };
        lines.Children.Add(new TextBlock
        {
            Text = $"{(string.IsNullOrEmpty(session.DeviceIcon) ? "💻" : session.DeviceIcon)} {session.DeviceName}",
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        // Blank parts are dropped so no stray separators appear. For example, "Windows", "" and
        // "Desktop" give "Windows · Desktop"; if all parts are blank the line is empty.
        lines.Children.Add(Line(string.Join(" · ", new[] { session.Platform, session.OperatingSystem, session.ClientApp }
            .Where(s => !string.IsNullOrWhiteSpace(s)))));
        lines.Children.Add(Line(string.Join(" · ", new[] { session.IpAddress, session.Location }
            .Where(s => !string.IsNullOrWhiteSpace(s)))));
        lines.Children.Add(Line($"Signed in {session.LoginTime.ToLocalTime():yyyy-MM-dd HH:mm}"
                                + (string.IsNullOrWhiteSpace(session.LoginType) ? string.Empty : $" · {session.LoginType}")));

        var row = new DockPanel();
        // The action must be added before the text lines, because a DockPanel's last child fills
        // the remaining space.
        if (action != null)
        {
            DockPanel.SetDock(action, Avalonia.Controls.Dock.Right);
            row.Children.Add(action);
        }
        row.Children.Add(lines);

        return new Border
        {
            Margin = new Thickness(0, 0, 0, 6),
            Padding = new Thickness(10, 8),
            CornerRadius = new CornerRadius(10),
            Background = Solid(0x14808080),
            Child = row
        };
    }

    private static TextBlock Line(string text) => new()
    {
        Text = text,
        FontSize = 11,
        Opacity = 0.75,
        TextTrimming = TextTrimming.CharacterEllipsis
    };
}
