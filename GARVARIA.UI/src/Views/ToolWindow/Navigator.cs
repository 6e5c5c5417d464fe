using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using GARVARIA.Domain.Branding;
using GARVARIA.Infrastructure.Services;

namespace GARVARIA.UI.Views.ToolWindow;

/// <summary>
/// The Navigator dock tool: the account tree (server and signed-in account), the chat-support tab
/// (the brand's support contacts) and the Telegram tab (the brand's Telegram channel). The menu's
/// Chats and Data Window items open the last two.
/// </summary>
public class Navigator : UserControl
{
    private readonly TabControl _tabs;
    private readonly TabItem _chatSupportTab;
    private readonly TabItem _telegramTab;
    private readonly TreeViewItem _accountsNode;

    public Navigator()
    {
        _accountsNode = new TreeViewItem { Header = "Accounts", Tag = "Accounts", IsExpanded = true };
        var tree = new TreeView { Name = "NavigatorTreeView", Items = { _accountsNode } };

        _chatSupportTab = new TabItem { Header = "Chat Support", FontSize = 12, Content = BuildChatSupport() };
        _telegramTab = new TabItem { Header = "Telegram", FontSize = 12, Content = BuildTelegram() };
        _tabs = new TabControl
        {
            TabStripPlacement = Avalonia.Controls.Dock.Bottom,
            Items = { new TabItem { Header = "Common", FontSize = 12, Content = tree }, _chatSupportTab, _telegramTab }
        };
        Content = _tabs;

        AuthenticationService.Instance.OnAuthenticationChanged += () => Dispatcher.UIThread.Post(RefreshAccounts);
        RefreshAccounts();
    }

    public void ActivateChatSupportTab() => _tabs.SelectedItem = _chatSupportTab;

    public void ActivateTelegramTab() => _tabs.SelectedItem = _telegramTab;

    private void RefreshAccounts()
    {
        _accountsNode.Items.Clear();
        var auth = AuthenticationService.Instance;
        if (!auth.IsAuthenticated)
            return;

        var server = new TreeViewItem
        {
            Header = string.IsNullOrEmpty(auth.SelectedServer) ? "Server" : auth.SelectedServer,
            Tag = "Server:" + auth.SelectedServer,
            IsExpanded = true
        };
        server.Items.Add(new TreeViewItem
        {
            Header = string.IsNullOrEmpty(auth.FullName) ? auth.UserName : $"{auth.UserName}: {auth.FullName}",
            Tag = "Account:" + auth.UserName
        });
        _accountsNode.Items.Add(server);
    }

    private static Control BuildChatSupport()
    {
        var panel = new StackPanel { Margin = new Thickness(10), Spacing = 8 };
        panel.Children.Add(new TextBlock { Text = Brand.DisplayName + " support", FontWeight = Avalonia.Media.FontWeight.SemiBold });
        AddLink(panel, "E-mail", string.IsNullOrEmpty(Brand.SupportEmail) ? string.Empty : "mailto:" + Brand.SupportEmail, Brand.SupportEmail);
        AddLink(panel, "Support page", Brand.SupportUrl, Brand.SupportUrl);
        if (!string.IsNullOrEmpty(Brand.ContactNumber))
            panel.Children.Add(new TextBlock { Text = "Phone: " + Brand.ContactNumber });
        if (panel.Children.Count == 1)
            panel.Children.Add(new TextBlock { Text = "No support contact is configured.", Opacity = 0.7 });
        return panel;
    }

    private static Control BuildTelegram()
    {
        var panel = new StackPanel { Margin = new Thickness(10), Spacing = 8 };
        foreach (var link in BrandLinks.Telegram)
            AddLink(panel, string.IsNullOrWhiteSpace(link.Label) ? "Telegram" : link.Label, link.Url, link.Url);
        if (panel.Children.Count == 0)
            panel.Children.Add(new TextBlock { Text = "No Telegram channel is configured.", Opacity = 0.7 });
        return panel;
    }

    /// <summary>
    /// A link with no address is left out, as the Help menu leaves out brand links it has no entry
    /// for.
    /// </summary>
    private static void AddLink(Panel panel, string caption, string url, string text)
    {
        if (string.IsNullOrWhiteSpace(url))
            return;

        var button = new Button
        {
            Content = $"{caption}: {text}",
            HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(4, 2)
        };
        button.Click += (_, _) =>
        {
            try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); }
            catch { }
        };
        panel.Children.Add(button);
    }
}
