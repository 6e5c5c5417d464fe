/*
 * Shows the broker's news in a list with a bar above it holding Refresh and a status line. The
 * list reloads when the control is attached, after each successful login and on Refresh. LoadAsync
 * checks the client and authentication, then fetches all news. It replaces the items in _items,
 * sorted newest first, and reports the count or the error in the status line. A double-click on an
 * item with an absolute link hands it to the platform launcher.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using BriveTra.Core.Models.Notifications.News;
using GARVARIA.Infrastructure.Services;

namespace GARVARIA.UI.Views;

/// <summary>
/// The broker's news list (time, provider, title), read from the server when shown, on login and
/// on Refresh; double-clicking an item with a link opens it in the browser.
/// </summary>
public class NewsView : UserControl
{
    private readonly ObservableCollection<News> _items = new();
    private readonly TextBlock _status = new() { FontSize = 11, Opacity = 0.7, VerticalAlignment = VerticalAlignment.Center };

    public NewsView()
    {
        var refresh = new Button { Content = "Refresh", Padding = new Thickness(8, 2), FontSize = 11 };
        refresh.Click += async (_, _) => await LoadAsync();

        var list = new ListBox
        {
            ItemsSource = _items,
            ItemTemplate = new FuncDataTemplate<News>((n, _) => n == null ? new TextBlock() : new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                Children =
                {
                    new TextBlock { Text = n.DateTime.ToLocalTime().ToString("yyyy.MM.dd HH:mm"), FontSize = 11, Opacity = 0.7 },
                    new TextBlock { Text = n.NewsProviderName ?? string.Empty, FontSize = 11, Foreground = Brushes.SteelBlue },
                    new TextBlock { Text = n.Title ?? string.Empty, FontSize = 11, FontWeight = FontWeight.SemiBold }
                }
            })
        };
        list.DoubleTapped += (_, _) =>
        {
            // Items with no link, an empty one or one that isn't an absolute URI are ignored, and
            // the launch task is not awaited.
            if (list.SelectedItem is News { Link: { Length: > 0 } link } && Uri.TryCreate(link, UriKind.Absolute, out var uri))
                _ = TopLevel.GetTopLevel(this)?.Launcher.LaunchUriAsync(uri);
        };

        var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(4), Children = { refresh, _status } };
        DockPanel.SetDock(bar, Avalonia.Controls.Dock.Top);
        Content = new DockPanel { Children = { bar, list } };

        AttachedToVisualTree += async (_, _) => await LoadAsync();
        // The reload is posted to the UI thread because it changes the bound collection and the
        // status text.
        AuthenticationService.Instance.OnLoginSucceeded += _ => Dispatcher.UIThread.Post(async () => await LoadAsync());
    }

    public ObservableCollection<News> Items => _items;

    public async Task LoadAsync()
    {
        var client = BriveTraClientService.Instance.Client;
        if (client == null || !AuthenticationService.Instance.IsAuthenticated)
        {
            _status.Text = "Not connected";
            return;
        }

        try
        {
            var response = await client.Notifications.GetAllNewsAsync();
            // A null or unsuccessful response keeps the items already shown and reports the
            // server's message, or "Request failed" when there is none.
            if (response == null || !response.Success)
            {
                _status.Text = response?.Message ?? "Request failed";
                return;
            }

            // The list is cleared only after a successful response. A null Data leaves the list
            // empty and the status reads "0 item(s)".
            _items.Clear();
            foreach (var n in (response.Data ?? Enumerable.Empty<News>()).OrderByDescending(n => n.DateTime))
                _items.Add(n);
            _status.Text = $"{_items.Count} item(s)";
        }
        catch (Exception ex)
        {
            // An exception also leaves the earlier items in place and shows only its message.
            _status.Text = ex.Message;
        }
    }
}
