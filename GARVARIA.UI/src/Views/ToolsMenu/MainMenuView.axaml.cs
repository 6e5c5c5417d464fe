/*
 * Builds parts of the main menu in code and handles their clicks. The Help submenu is assembled
 * from fixed items plus social rows made from brand link lists, and a change in those links clears
 * and refills it on the UI thread. The Add Indicators menu comes from toolbar configuration items
 * or from a fixed fallback tree. Each indicator entry passes a command name to AddIndicator_Click.
 * The reset handlers confirm first, then work through the MainView found in the visual tree. Tool
 * and terminal-tab items carry a name in their Tag, which is raised as an event, passed to
 * MainView, or used to flip TradePanel tab buttons and redraw the item's check icon.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using GARVARIA.Domain;
using GARVARIA.Domain.Branding;
using GARVARIA.UI.Views;
using Avalonia.Threading;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Layout;
using Avalonia.Platform;
using System.Collections.Generic;
using System;
using Microsoft.Extensions.DependencyInjection;
using GARVARIA.UI.ViewModels;
using GARVARIA.Domain.Models.Toolbar;
using Avalonia.VisualTree;
using GARVARIA.Infrastructure.Services;

namespace GARVARIA.UI.Views.ToolsMenu;

public partial class MainMenuView : UserControl
{
    /// <summary>
    /// Entries appear in list order. SocialMenu returns null for a brand with no links, so this
    /// list can hold null entries, which the rebuild in OnBrandLinksChanged skips.
    /// </summary>
    private System.Collections.Generic.List<Control> BuildHelpChildren() => new()
    {
        Item("Hot Keys", HotKeysMenuItem_Click),
        Sep(),
        Item("License & Risk Disclosure", RiskDisclaimerMenuItem_Click),
        Sep(),
        SocialMenu("Instagram", AvaresHelper.Avares("Assets/SocialMedia/instagram.png"), BrandLinks.Instagram),
        SocialMenu("Facebook", AvaresHelper.Avares("Assets/SocialMedia/facebook.png"), BrandLinks.Facebook),
        SocialMenu("YouTube", AvaresHelper.Avares("Assets/SocialMedia/youtube.png"), BrandLinks.YouTube),
        SocialMenu("LinkedIn", AvaresHelper.Avares("Assets/SocialMedia/linkedin.png"), BrandLinks.LinkedIn),
        SocialMenu("X", AvaresHelper.Avares("Assets/SocialMedia/twitter.png"), BrandLinks.X),
        SocialMenu("Telegram Channel", AvaresHelper.Avares("Assets/SocialMedia/telegram.png"), BrandLinks.Telegram),
        Item("Contact Sales", AvaresHelper.Avares("Assets/SocialMedia/sale.png"), Contact_sales_Click),
        Item("Help Page", AvaresHelper.Avares("Assets/SocialMedia/help.png"), HelpPage_Click),
        Item("Contact Us", AvaresHelper.Avares("Assets/SocialMedia/contact-us.png"), ContactUs_Click),
        Item("Check for Update", AvaresHelper.Avares("Assets/SocialMedia/update.png"), CheckForUpdate_Click),
        Sep(),
        Item("About", AvaresHelper.Avares("Assets/SocialMedia/about.png"), About_Click)
    };

    /// <summary>
    /// Coalesces bursts of link changes. While a rebuild is already posted, further notifications
    /// return at once, so several changes before the dispatcher runs still cause only one rebuild.
    /// </summary>
    private void OnBrandLinksChanged()
    {
        if (_helpRebuildScheduled) return;
        _helpRebuildScheduled = true;
        Dispatcher.UIThread.Post(() =>
        {
            // The flag is cleared before rebuilding, so a change that arrives after this point
            // posts a fresh rebuild instead of being lost.
            _helpRebuildScheduled = false;
            // Any failure while rebuilding is swallowed, which can leave the Help submenu partly
            // filled.
            try
            {
                // No rebuild happens while the Help item has not been created yet.
                if (_helpMenuItem == null) return;
                // Clearing first keeps earlier social rows from being duplicated when the children
                // are added again.
                _helpMenuItem.Items.Clear();
                foreach (var child in BuildHelpChildren())
                    if (child != null) _helpMenuItem.Items.Add(child);
            }
            catch { }
        });
    }

    // Single-link rows open the URL in the browser; multi-link rows are submenus.
    private static MenuItem? SocialMenu(string header, string iconPath,
        IReadOnlyList<BrandSocialLink> links)
    {
        // Every icon is a 16×16 Image over the given bitmap. In the submenu case, one bitmap is
        // shared by the parent and each child.
        static Image MakeIcon(Bitmap b) => new Image { Source = b, Width = 16, Height = 16 };
        // A null or empty list yields null, which callers treat as "no row" for that brand.
        if (links == null || links.Count == 0) return null;
        if (links.Count == 1)
        {
            // The URL is copied into a local so the click lambda keeps this value rather than
            // reading the list later.
            var url = links[0].Url;
            return Item(header, iconPath, (_, _) => OpenUrlSafe(url));
        }
        // The asset is loaded here only for the submenu case; the single-link case hands the path
        // to Item instead.
        var bitmap = new Bitmap(AssetLoader.Open(new Uri(iconPath)));
        var parent = new MenuItem { Header = header, Icon = MakeIcon(bitmap) };
        foreach (var link in links)
        {
            var url = link.Url;
            // Blank labels fall back to "Open". For example, two Telegram links labelled "News"
            // and "" give the rows "News" and "Open".
            var label = string.IsNullOrWhiteSpace(link.Label) ? "Open" : link.Label;
            var item = new MenuItem { Header = label, Icon = MakeIcon(bitmap) };
            item.Click += (_, _) => OpenUrlSafe(url);
            parent.Items.Add(item);
        }
        return parent;
    }

    /// <summary>
    /// Blank URLs are ignored. Otherwise the URL is passed through NormalizeUrl and started with
    /// UseShellExecute set, so the operating system opens it with its default handler. Any
    /// exception from either step is swallowed.
    /// </summary>
    private static void OpenUrlSafe(string url)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(url)) return;
            url = NormalizeUrl(url);
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch { }
    }

    /// <summary>
    /// Turns configuration items into the Add Indicators menu. Top-level items are sorted by Order.
    /// Separators become Sep rows, items with children become one submenu level, and other items
    /// become leaf entries. Only one level of children is read.
    /// </summary>
    private MenuItem BuildIndicatorMenuFromConfig(List<ToolbarItemModel> configItems)
    {
        var children = new List<Control>();

        // LINQ OrderBy is stable, so items with equal Order keep their configuration order.
        foreach (var configItem in configItems.OrderBy(i => i.Order))
        {
            if (configItem.Type == ToolbarItemType.Separator)
            {
                children.Add(Sep());
            }
            else if (configItem.Children != null && configItem.Children.Any())
            {
                // Header item with children
                var headerChildren = new List<Control>();
                foreach (var childItem in configItem.Children.OrderBy(c => c.Order))
                {
                    if (childItem.Type == ToolbarItemType.Separator)
                    {
                        headerChildren.Add(Sep());
                    }
                    else
                    {
                        // The child's CommandName travels with the menu item to
                        // AddIndicator_Click, the same as for top-level leaves.
                        var mi = Item(childItem.Title, AddIndicator_Click, childItem.CommandName);
                        headerChildren.Add(mi);
                    }
                }

                if (headerChildren.Any())
                {
                    var headerMenuItem = Top(configItem.Title, headerChildren.ToArray());
                    // The header submenu is enabled explicitly, whatever state Top gives it.
                    headerMenuItem.IsEnabled = true;
                    children.Add(headerMenuItem);
                }
            }
            else
            {
                // Regular menu item
                var mi = Item(configItem.Title, AddIndicator_Click, configItem.CommandName);
                children.Add(mi);
            }
        }

        return Top("Add Indicators", children.ToArray());
    }

    /// <summary>
    /// Used when there is no toolbar configuration. It builds four fixed categories, and each
    /// entry's string is the command name passed to AddIndicator_Click.
    /// </summary>
    private MenuItem BuildFallbackIndicatorMenu()
    {
        var trendMenu = Top("Trend", new[]
        {
            Item("Adaptive Moving Average", AddIndicator_Click, "AddAdaptiveMovingAverage"),
            Item("Average Directional Movement Index", AddIndicator_Click, "AddADX"),
            Item("Average Directional Movement Index Wilder", AddIndicator_Click, "AddAverageDirectionalMovementIndexWilder"),
            Item("Bollinger Bands", AddIndicator_Click, "AddBollingerBands"),
            Item("Double Exponential Moving Average", AddIndicator_Click, "AddDoubleExponentialMovingAverage"),
            Item("Envelopes", AddIndicator_Click, "AddEnvelopes"),
            Item("Fractal Adaptive Moving Average", AddIndicator_Click, "AddFractalAdaptiveMovingAverage"),
            Item("Ichimoku Kinko Hyo", AddIndicator_Click, "AddIchimokuKinkoHyo"),
            Item("Moving Average", AddIndicator_Click, "AddMovingAverage"),
            Item("Parabolic SAR", AddIndicator_Click, "AddParabolicSAR"),
            Item("Standard Deviation", AddIndicator_Click, "AddStandardDeviation"),
            Item("Triple Exponential Moving Average", AddIndicator_Click, "AddTripleExponentialMovingAverage"),
            Item("Variable Index Dynamic Average", AddIndicator_Click, "AddVariableIndexDynamicAverage"),
        });

        var oscillatorsMenu = Top("Oscillators", new[]
        {
            Item("Average True Range", AddIndicator_Click, "AddAverageTrueRange"),
            Item("Bears Power", AddIndicator_Click, "AddBearsPower"),
            Item("Bulls Power", AddIndicator_Click, "AddBullsPower"),
            Item("Chaikin Oscillator", AddIndicator_Click, "AddChaikinOscillator"),
            Item("Commodity Channel Index", AddIndicator_Click, "AddCommodityChannelIndex"),
            Item("DeMarker", AddIndicator_Click, "AddDeMarker"),
            Item("Force Index", AddIndicator_Click, "AddForceIndex"),
            Item("MACD", AddIndicator_Click, "AddMACD"),
            Item("Momentum", AddIndicator_Click, "AddMomentum"),
            Item("Moving Average of Oscillator", AddIndicator_Click, "AddMovingAverageOfOscillator"),
            Item("Relative Strength Index", AddIndicator_Click, "AddRelativeStrengthIndex"),
            Item("Relative Vigor Index", AddIndicator_Click, "AddRelativeVigorIndex"),
            Item("Stochastic Oscillator", AddIndicator_Click, "AddStochasticOscillator"),
            Item("Triple Exponential Average", AddIndicator_Click, "AddTripleExponentialAverage"),
            Item("Williams' Percent Range", AddIndicator_Click, "AddWilliamsPercentRange"),
        });

        var volumesMenu = Top("Volumes", new[]
        {
            Item("Accumulation/Distribution", AddIndicator_Click, "AddAccumulationDistribution"),
            Item("Money Flow Index", AddIndicator_Click, "AddMoneyFlowIndex"),
            Item("On Balance Volume", AddIndicator_Click, "AddOnBalanceVolume"),
            Item("Volumes", AddIndicator_Click, "AddVolumes"),
        });

        var billWilliamsMenu = Top("Bill Williams", new[]
        {
            Item("Accelerator Oscillator", AddIndicator_Click, "AddAcceleratorOscillator"),
            Item("Alligator", AddIndicator_Click, "AddAlligator"),
            Item("Awesome Oscillator", AddIndicator_Click, "AddAwesomeOscillator"),
            Item("Fractals", AddIndicator_Click, "AddFractals"),
            Item("Gator Oscillator", AddIndicator_Click, "AddGatorOscillator"),
            Item("Market Facilitation Index", AddIndicator_Click, "AddMarketFacilitationIndex"),
        });

        return Top("Add Indicators", new Control[] { trendMenu, oscillatorsMenu, volumesMenu, billWilliamsMenu });
    }

    /// <summary>
    /// async void event handler, so exceptions are caught here rather than left to escape.
    /// Cancelling the dialog changes nothing.
    /// </summary>
    private async void ResetToolbar_Click(object sender, RoutedEventArgs e)
    {
        // Ask for confirmation
        var confirmed = await ShowConfirmationDialog("Reset Toolbar",
            "This will reset the toolbar and all panels to their default layout. Any customizations will be lost. Are you sure?");

        if (!confirmed)
            return;

        try
        {
            var mainView = FindMainViewInTree();
            // Without a MainView, the dock layout reset is skipped silently and only the toolbar
            // reset below runs.
            mainView?.ResetDockLayout();

            // Also reset the toolbar configuration
            var toolbarVm = App.Services?.GetService<ToolbarConfigurationViewModel>();
            if (toolbarVm != null)
            {
                await toolbarVm.ResetToDefaultAsync();
                await ShowMessageDialog("Success", "Toolbar and all panels have been reset to default layout.");
            }
            else
            {
                await ShowMessageDialog("Error", "Unable to reset toolbar. View model not available.");
            }
        }
        catch (Exception ex)
        {
            // Exceptions from the dock reset, the toolbar reset, or the success dialog all end
            // here with their message shown to the user.
            await ShowMessageDialog("Error", $"Failed to reset toolbar: {ex.Message}");
        }
    }

    /// <summary>
    /// Unlike the toolbar reset, this needs a MainView and stops with an error dialog when none is
    /// found. The steps must run in order: reset the interface, rebuild the menu, then report
    /// success.
    /// </summary>
    private async void ResetInterface_Click(object sender, RoutedEventArgs e)
    {
        var confirmed = await ShowConfirmationDialog("Reset Interface",
            "This will erase every saved layout — open charts, market-watch " +
            "list, symbol-bar tabs, toolbar customisations, dock-panel " +
            "positions, and UI preferences — and reset the interface " +
            "immediately. Saved accounts and trading history are kept. " +
            "Are you sure?");

        if (!confirmed)
            return;

        try
        {
            var mainView = FindMainViewInTree();
            if (mainView == null)
            {
                await ShowMessageDialog("Error", "Unable to reset interface. Main view is not available.");
                return;
            }

            await mainView.ResetInterfaceAsync();
            // The menu is built again, so its Dark / Light check mark shows the theme just reset.
            await BuildMenuFromCodeAsync();
            await ShowMessageDialog("Success", "Interface has been reset to the default layout.");
        }
        catch (Exception ex)
        {
            // Don't leave the app stuck in persist-suppressed mode if a step blew up.
            App.SuppressShutdownPersistence = false;
            await ShowMessageDialog("Error", $"Failed to reset interface: {ex.Message}");
        }
    }

    /// <summary>
    /// Searches the visual tree under this control's top level and returns the first MainView
    /// found. It returns null while the control is not attached to a top level.
    /// </summary>
    private MainView? FindMainViewInTree()
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel == null)
            return null;

        return topLevel.GetVisualDescendants()
            .OfType<MainView>()
            .FirstOrDefault();
    }

    /// <summary>
    /// Both events carry the tool name taken from the clicked item's Tag.
    /// </summary>
    public event EventHandler<string>? ShowToolRequested;
    public event EventHandler<string>? ToggleToolRequested;

    private void OnShowTool_Click(object sender, RoutedEventArgs e)
    {
        // Clicks from anything other than a MenuItem, or items whose Tag is not a non-blank
        // string, raise nothing.
        if (sender is MenuItem menuItem)
        {
            var toolName = menuItem.Tag as string;
            if (!string.IsNullOrWhiteSpace(toolName))
            {
                ShowToolRequested?.Invoke(this, toolName!);
            }
        }
    }

    private void OnToggleTool_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem menuItem)
        {
            var toolName = menuItem.Tag as string;
            if (!string.IsNullOrWhiteSpace(toolName))
            {
                ToggleToolRequested?.Invoke(this, toolName!);
            }
        }
    }

    /// <summary>
    /// Toggles one terminal tab named by the item's Tag. "History", "Journal", "Alerts" and
    /// "Mailbox" map to dock tools; for example, "History" becomes "HistoryTool" and MainView
    /// toggles it. Every other name flips the TradePanel tab buttons whose label matches, and their
    /// trailing separators. The item's icon is then redrawn to show the new state. Errors are
    /// swallowed.
    /// </summary>
    private void ToggleTerminalTab_Click(object sender, RoutedEventArgs e)
    {
        // Get the tab name from the menu item's Tag
        if (sender is not MenuItem menuItem)
            return;

        var tabName = menuItem.Tag as string;
        if (string.IsNullOrWhiteSpace(tabName))
            return;

        try
        {
            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel == null)
                return;

            // Find the TradePanel
            var tradePanel = topLevel.GetVisualDescendants()
                .OfType<TradePanel>()
                .FirstOrDefault();

            // History, Journal, Alerts and Mailbox are dock tabs of their own beside the terminal
            // (HistoryTool, ...), not buttons of the trade panel: the main view shows or hides them.
            var dockTool = tabName is "History" or "Journal" or "Alerts" or "Mailbox" ? tabName + "Tool" : null;
            // Nothing happens when the name is not a dock tool and no TradePanel is on screen.
            if (tradePanel == null && dockTool == null)
                return;

            // Find tab buttons by the clicked label text
            var tabButtons = dockTool != null ? new List<Button>() : tradePanel!.GetVisualDescendants()
                .OfType<Button>()
                .Where(b => b.Classes.Contains("TabButton") && IsTabButtonForLabel(b, tabName))
                .ToList();

            // A trade-panel tab with no matching button leaves everything unchanged, including the
            // menu icon.
            if (tabButtons.Count == 0 && dockTool == null)
            {
                return;
            }

            if (dockTool != null)
                FindMainViewInTree()?.ToggleDockToolFromHotKey(dockTool);

            // Toggle visibility: if hidden, show; if visible, hide
            foreach (var tabButton in tabButtons)
            {
                tabButton.IsVisible = !tabButton.IsVisible;

                // Also toggle the separator
                if (tabButton.GetVisualParent() is Panel tabPanel)
                {
                    // Only the sibling directly after the button is treated as its separator, and
                    // only when it is a Border. This keeps a hidden tab from leaving an orphan
                    // divider.
                    var tabButtonsList = tabPanel.Children.ToList();
                    var tabButtonIndex = tabButtonsList.IndexOf(tabButton);
                    if (tabButtonIndex >= 0 && tabButtonIndex + 1 < tabButtonsList.Count)
                    {
                        if (tabButtonsList[tabButtonIndex + 1] is Border separator)
                        {
                            separator.IsVisible = tabButton.IsVisible;
                        }
                    }
                }
            }

            // Update the menu icon — checkmark beside the SVG when visible, plain SVG when hidden
            var isVisible = dockTool != null ? FindMainViewInTree()?.IsToolVisible(dockTool) == true : tabButtons.First().IsVisible;

            // For dock tools the check state is read back from MainView after toggling; a null
            // MainView counts as hidden. For panel tabs it is taken from the first matched button.
            ShowTerminalTabCheck(menuItem, tabName, isVisible);

            // Switch to the Trade tab when the toggled tab is now hidden
            if (dockTool == null && !isVisible)
            {
                // tradePanel is non-null here, because dockTool is null and the earlier check
                // returned when both were null. Switching to "Trade" keeps a now-hidden tab from
                // staying selected.
                var vm = tradePanel.DataContext as TradePanelViewModel;
                vm?.SwitchTabCommand?.Execute("Trade");
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// The Terminal Panel item's icon: its check mark beside the SVG when the tab is shown, the
    /// plain SVG when hidden.
    /// </summary>
    private static void ShowTerminalTabCheck(MenuItem menuItem, string tabName, bool isVisible)
    {
        // Only items whose Tag is a string are updated. The icon key is looked up from tabName.
        if (menuItem.Tag is string tabLabel)
        {
            var currentIcon = menuItem.Icon as StackPanel;
            var currentTag = currentIcon?.Children.OfType<ContentControl>().FirstOrDefault()?.Tag?.ToString();

            // Maps tab names to SVG icon keys. History and Journal share the "reports" icon.
            var svgKeys = new Dictionary<string, string>
            {
                { "Trade", "trade" },
                { "History", "reports" },
                { "Journal", "reports" },
                { "Alerts", "alert" },
                { "Mailbox", "mail" },
                { "FixedTrade", "fixed_trade" },
                { "NetTrade", "net_trade" },
                { "Calendar", "calendar" },
                { "Exposure", "exposure" },
                { "Articles", "articles" },
                { "UniStore", "unistore" }
            };

            // Names missing from the map leave the item's current icon unchanged.
            if (svgKeys.TryGetValue(tabName, out var svgKey))
            {
                if (isVisible)
                {
                    // Bold checkmark next to the SVG icon
                    var checkmarkPanel = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 2
                    };
                    checkmarkPanel.Children.Add(new TextBlock
                    {
                        Text = "\u2713",
                        FontSize = 11,
                        FontWeight = FontWeight.Bold,
                        VerticalAlignment = VerticalAlignment.Center
                    });
                    // The check mark is placed before an 18×18 SVG, so the item's icon becomes a
                    // two-child horizontal panel.
                    checkmarkPanel.Children.Add(SvgIconProvider.CreateIcon(svgKey, 18, 18));
                    menuItem.Icon = checkmarkPanel;
                }
                else
                {
                    // Plain SVG icon (no checkmark)
                    menuItem.Icon = SvgIconProvider.CreateIcon(svgKey, 18, 18);
                }
            }
        }
    }

    /// <summary>
    /// When no TradePanel is in the tree, this asks subscribers to show "TerminalPanel" through
    /// ShowToolRequested. Otherwise it flips the visibility of the whole panel. Exceptions are
    /// swallowed.
    /// </summary>
    private void ToggleAllTerminalTabs_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel == null)
                return;

            var tradePanel = topLevel.GetVisualDescendants()
                .OfType<TradePanel>()
                .FirstOrDefault();

            if (tradePanel == null)
            {
                ShowToolRequested?.Invoke(this, "TerminalPanel");
                return;
            }

            tradePanel.IsVisible = !tradePanel.IsVisible;
        }
        catch
        {
        }
    }
}
