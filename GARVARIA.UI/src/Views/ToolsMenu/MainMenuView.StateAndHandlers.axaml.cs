/*
 * Holds the main menu's state and the handlers behind its items and menu-bar buttons. Building the
 * menu sets the brand name, builds the menus, syncs the View toggles and then turns each displayed
 * gesture into a hot key; a language change runs this build again. Dialogs are modal over the
 * hosting window when one is found, and otherwise open as free windows. Printing and saving use
 * the active chart window's chart, falling back to the first visible chart, and render it to a
 * temporary PNG. Static entry points let a chart's own menu reach the main window's menu instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using GARVARIA.Domain.Branding;
using GARVARIA.UI.Chart;
using GARVARIA.UI.Services;
using GARVARIA.UI.Services.AiAssistant;
using GARVARIA.UI.TextDisclaimer;

namespace GARVARIA.UI.Views.ToolsMenu;

/// <summary>
/// The menu's state and the handlers its items name: File (accounts, save, print, exit), View
/// (fullscreen, translations), Trade, Help and the buttons on the menu bar.
/// </summary>
public partial class MainMenuView
{
    /// <summary>
    /// BuildMenuFromCodeAsync reads its Items, so it has to be assigned before the first build.
    /// </summary>
    private Menu MainMenu = null!;
    private MenuItem? _selectedLanguageItem;
    private MenuItem? _selectedThemeItem;
    private MenuItem? _helpMenuItem;
    private readonly Dictionary<string, MenuItem> _viewMenuItems = new();
    private bool _helpUpdateSubscribed;
    private bool _helpRebuildScheduled;
    private readonly Dictionary<string, bool> _toolbarVisibility = new();
    private readonly Dictionary<string, bool> _toolbarGroupVisibility = new();
    /// <summary>
    /// The status bar and symbol bar both start out visible.
    /// </summary>
    private bool _statusBarVisible = true;
    private bool _symbolBarVisible = true;
    /// <summary>
    /// Path of the last PNG sent to print; PrintChart stores it on the main window's menu.
    /// </summary>
    private string? _lastPrintTempPath;
    private string? _lastChartSavePath;

    /// <summary>
    /// Builds (or rebuilds, after a language change or a brand update) the menu bar, with the
    /// brand's name beside the logo.
    /// </summary>
    private async Task BuildMenuFromCodeAsync()
    {
        // The brand name is set before the awaited build, so it is shown even if that build
        // throws.
        if (this.FindControl<TextBlock>("BrandNameText") is { } brandName)
            brandName.Text = Brand.DisplayName;

        await BuildMenusAsync();
        UpdateViewMenuToggleStates();
        // Runs after the build because it walks the newly built items.
        ActivateInputGestures(MainMenu.Items.OfType<MenuItem>());
    }

    /// <summary>
    /// The gestures the items show (Ctrl+M, F11, ...) become their hot keys, so the keys run the
    /// same handlers as the clicks.
    /// </summary>
    private static void ActivateInputGestures(IEnumerable<MenuItem> items)
    {
        // Recurses into every submenu level; an item that already has a HotKey keeps it.
        foreach (var item in items)
        {
            if (item.InputGesture != null && item.HotKey == null)
                item.HotKey = item.InputGesture;
            ActivateInputGestures(item.Items.OfType<MenuItem>());
        }
    }

    /// <summary>
    /// Re-reads every menu text in the language just chosen.
    /// </summary>
    private async void UpdateUITranslations()
    {
        try
        {
            // Right-to-left languages mirror the whole view. A rebuild error is only logged,
            // because from an async void method it would otherwise escape to the dispatcher.
            FlowDirection = LocalizationService.Instance.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            await BuildMenuFromCodeAsync();
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[MainMenu] UpdateUITranslations error: {ex.Message}");
        }
    }

    // ── Dialog helpers ────────────────────────────────────────────────

    private Task ShowMessageDialog(string title, string message) =>
        ShowConfirmAsync("#0969DA", "#DDF4FF", "#0969DA", title, "i", message, false, string.Empty, "OK");

    /// <summary>
    /// The same helper as ShowMessageDialog, but red, with a Cancel button beside Confirm; the bool
    /// comes from ShowConfirmAsync.
    /// </summary>
    internal Task<bool> ShowConfirmationDialog(string title, string message) =>
        ShowConfirmAsync("#CF222E", "#FFEBE9", "#CF222E", title, "!", message, true, "Cancel", "Confirm");

    /// <summary>
    /// The window hosting this view, or the desktop main window when the view is not in a window
    /// yet.
    /// </summary>
    private Window? FindParentWindow() =>
        TopLevel.GetTopLevel(this) as Window
        ?? (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;

    /// <summary>
    /// A shade of <paramref name="color"/> darker by <paramref name="amount"/> (0 to 1) on each
    /// channel; alpha is kept.
    /// </summary>
    private static Color DarkenColor(Color color, double amount)
    {
        // Example: amount 0.25 gives factor 0.75, so a red channel of 200 becomes 150; amounts
        // outside 0 to 1 are clamped first.
        var factor = 1 - Math.Clamp(amount, 0, 1);
        return Color.FromArgb(color.A, (byte)(color.R * factor), (byte)(color.G * factor), (byte)(color.B * factor));
    }

    /// <summary>
    /// Adds https:// to an address typed without a scheme, e.g. "t.me/channel".
    /// </summary>
    private static string NormalizeUrl(string url)
    {
        url = url.Trim();
        if (url.Contains("://", StringComparison.Ordinal) || url.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase) || url.StartsWith("tel:", StringComparison.OrdinalIgnoreCase))
            return url;
        return "https://" + url.TrimStart('/');
    }

    /// <summary>
    /// True when the tab button shows <paramref name="tabName"/> (its tag or its text, ignoring
    /// case and spaces, so "FixedTrade" matches "Fixed Trade").
    /// </summary>
    private static bool IsTabButtonForLabel(Button button, string tabName)
    {
        // Squash removes spaces only; a null tag or null text counts as empty.
        static string Squash(string? s) => (s ?? string.Empty).Replace(" ", string.Empty);
        var wanted = Squash(tabName);

        // Checked in order: the tag, then plain string content, then any TextBlock inside a
        // templated button.
        if (string.Equals(Squash(button.Tag as string), wanted, StringComparison.OrdinalIgnoreCase))
            return true;
        if (button.Content is string text)
            return string.Equals(Squash(text), wanted, StringComparison.OrdinalIgnoreCase);

        return button.GetVisualDescendants().OfType<TextBlock>()
            .Any(t => string.Equals(Squash(t.Text), wanted, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The main window's icon, reused for the windows the menu opens.
    /// </summary>
    private static WindowIcon? CreateAppIcon() =>
        (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow?.Icon;

    private static void OpenBrandUrl(string url)
    {
        // A blank address is ignored without a message, unlike OpenOrExplainAsync, which tells the
        // user.
        if (!string.IsNullOrWhiteSpace(url))
            OpenUrlSafe(url);
    }

    // ── Chart export ─────────────────────────────────────────────────

    /// <summary>
    /// The chart the program holds as active (the active chart window's main chart); with none,
    /// the first visible chart.
    /// </summary>
    private Control? TryGetActiveStockChart()
    {
        // The chart inside the active chart window wins over any search of the visual tree.
        if (MdiChartService.Instance.GetActiveWindow()?.Content is StockChartView active)
            return active.StockChart;
        var topLevel = TopLevel.GetTopLevel(this);
        // Prefers a visible chart named MainChart, then any visible chart; null when none is
        // shown.
        return topLevel?.GetVisualDescendants().OfType<StockChart>()
            .FirstOrDefault(c => c.Name == "MainChart" && c.IsEffectivelyVisible)
            ?? topLevel?.GetVisualDescendants().OfType<StockChart>().FirstOrDefault(c => c.IsEffectivelyVisible);
    }

    /// <summary>
    /// The view that holds the active chart, so the chart can be looked up in its name scope.
    /// </summary>
    private Control? FindStockChartView() =>
        (TryGetActiveStockChart() as StockChart)?.FindAncestorOfType<UserControl>();

    /// <summary>
    /// Renders the chart into a PNG file in the temp folder; an empty string when that fails.
    /// </summary>
    private static string ExportChartToTempPng(StockChart chart)
    {
        try
        {
            // At least 200 by 150 pixels, so a chart not measured yet (zero bounds) still renders
            // to an image.
            var width = Math.Max(200, (int)chart.Bounds.Width);
            var height = Math.Max(150, (int)chart.Bounds.Height);
            using var bitmap = new RenderTargetBitmap(new PixelSize(width, height));
            bitmap.Render(chart);
            // The name carries the local time to the second.
            var path = Path.Combine(Path.GetTempPath(), $"chart-print-{DateTime.Now:yyyyMMdd-HHmmss}.png");
            bitmap.Save(path);
            return path;
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    /// <summary>The main window's menu, for the charts' own menus.</summary>
    private static MainMenuView? MainWindowMenu() =>
        (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow?
            .GetVisualDescendants().OfType<MainMenuView>().FirstOrDefault();

    /// <summary>A chart menu's Print Chart: the chart goes the way File → Print sends the active one.</summary>
    public static void PrintChart(StockChart chart)
    {
        // Does nothing when no main menu is found or the export returned an empty path; otherwise
        // the path is stored before printing.
        var menu = MainWindowMenu();
        var tempPath = ExportChartToTempPng(chart);
        if (menu == null || string.IsNullOrWhiteSpace(tempPath)) return;
        menu._lastPrintTempPath = tempPath;
        menu.PrintFileCrossPlatform(tempPath);
    }

    /// <summary>
    /// A chart menu's One Click Trading: Market Watch's Trading tab (one-click trading cards),
    /// scrolled to the chart's symbol.
    /// </summary>
    public static void ShowOneClickTrading(string symbol)
    {
        var menu = MainWindowMenu();
        if (menu == null) return;
        // Asks the host to show Market Watch, then waits at Loaded priority before switching tabs
        // and once more before scrolling, so the cards exist when they are searched.
        menu.ShowToolRequested?.Invoke(menu, "MarketWatchDock");
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            var symbolsView = TopLevel.GetTopLevel(menu)?.GetVisualDescendants().OfType<Views.ToolWindow.SymbolsView>().FirstOrDefault();
            symbolsView?.SetActiveTab("Trading");
            // The card is the ContentPresenter whose DataContext is the MarketSymbol of that name;
            // if none is found, nothing scrolls.
            Avalonia.Threading.Dispatcher.UIThread.Post(() => symbolsView?.GetVisualDescendants().OfType<Control>()
                .FirstOrDefault(c => c.DataContext is GARVARIA.Domain.Models.MarketSymbol m && m.Symbol == symbol && c is Avalonia.Controls.Presenters.ContentPresenter)
                ?.BringIntoView(), Avalonia.Threading.DispatcherPriority.Loaded);
        }, Avalonia.Threading.DispatcherPriority.Loaded);
    }

    private async Task ShowPrintPreviewWindowAsync(string imagePath)
    {
        // The preview loads the image from the file it was given.
        var window = BuildPrintPreviewWindow(imagePath, new Bitmap(imagePath));
        var owner = FindParentWindow();
        if (owner != null)
            await window.ShowDialog(owner);
        else
            window.Show();
    }

    // ── File ─────────────────────────────────────────────────────────

    private async void OpenAccountMenuItem_Click(object? sender, RoutedEventArgs e) => await ShowRegisterWindowAsync(false);

    private async void LoginToTradeAccount_CLick(object? sender, RoutedEventArgs e) => await ShowRegisterWindowAsync(true);

    /// <summary>
    /// true preselects the existing-account choice in RegisterWindow; any error is logged, not
    /// shown.
    /// </summary>
    private async Task ShowRegisterWindowAsync(bool existingAccount)
    {
        try
        {
            var window = new RegisterWindow { PreSelectExistingAccount = existingAccount };
            var owner = FindParentWindow();
            if (owner != null)
                await window.ShowDialog(owner);
            else
                window.Show();
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[MainMenu] Open account window error: {ex.Message}");
        }
    }

    /// <summary>
    /// These two differ only in useLastPath, which SaveChartToFileAsync receives.
    /// </summary>
    private async void ExportChartData_Click(object? sender, RoutedEventArgs e) => await SaveChartToFileAsync(useLastPath: true);

    private async void SaveAsPicture_Click(object? sender, RoutedEventArgs e) => await SaveChartToFileAsync(useLastPath: false);

    private async void Print_Click(object? sender, RoutedEventArgs e) => await PreviewOrPrintChart(preview: false);

    private async void PrintPreview_Click(object? sender, RoutedEventArgs e) => await PreviewOrPrintChart(preview: true);

    /// <summary>
    /// Closing the main window ends the program the usual way, so the shutdown save still runs.
    /// </summary>
    private void ExitMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        // Without a main window the desktop lifetime is shut down directly.
        if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            if (desktop.MainWindow != null)
                desktop.MainWindow.Close();
            else
                desktop.Shutdown();
        }
    }

    // ── View ─────────────────────────────────────────────────────────

    private void ToggleFullscreen_Click(object? sender, RoutedEventArgs e)
    {
        var window = FindParentWindow();
        if (window == null)
            return;

        // Leaving full screen always goes to Maximized, not to the state held before.
        var fullScreen = window.WindowState != WindowState.FullScreen;
        window.WindowState = fullScreen ? WindowState.FullScreen : WindowState.Maximized;
        // Without a title bar the window buttons move onto the menu bar.
        if (this.FindControl<StackPanel>("WindowControlButtons") is { } buttons)
            buttons.IsVisible = fullScreen;
    }

    // ── Trade ────────────────────────────────────────────────────────

    private void OpenNewOrder_Click(object? sender, RoutedEventArgs e) => TradingWindowManager.Instance.ShowNewTradeWindow();

    private void OpenWebTrader_Click(object? sender, RoutedEventArgs e) => OpenBrandUrl(Brand.WebTraderUrl);

    // ── Help ─────────────────────────────────────────────────────────

    private async void HotKeysMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        // These rows are fixed text; they are not read from the items' InputGesture values.
        var rows = new (string Keys, string Action)[]
        {
            ("Ctrl+L", "Open an account"),
            ("Ctrl+U", "Symbols"),
            ("Ctrl+M", "Market Watch"),
            ("Ctrl+N", "Navigator"),
            ("Ctrl+D", "Print preview"),
            ("Alt+M", "Chats"),
            ("Alt+E", "Reports (history)"),
            ("F10", "Maximize Market Watch"),
            ("F11", "Fullscreen")
        };

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), Margin = new Thickness(16) };
        // Each entry gets its own Auto-height row, with the keys in column 0 and the action in
        // column 1.
        for (var i = 0; i < rows.Length; i++)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var keys = new TextBlock { Text = rows[i].Keys, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 3, 24, 3) };
            var action = new TextBlock { Text = rows[i].Action, Margin = new Thickness(0, 3) };
            Grid.SetRow(keys, i);
            Grid.SetRow(action, i);
            Grid.SetColumn(action, 1);
            grid.Children.Add(keys);
            grid.Children.Add(action);
        }

        await ShowContentDialogAsync("Hot Keys", grid, 380, 420);
    }

    private async void RiskDisclaimerMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        var panel = new StackPanel { Margin = new Thickness(16), Spacing = 10 };
        panel.Children.Add(new TextBlock { Text = "Risk Disclosure", FontSize = 15, FontWeight = FontWeight.Bold });
        // A single fallback line replaces the disclosure when none is configured; the license
        // paragraphs are added either way.
        foreach (var paragraph in RiskDisclosureText.HasContent ? RiskDisclosureText.Paragraphs : new[] { "No risk disclosure is configured for this platform." })
            panel.Children.Add(new TextBlock { Text = paragraph, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = "End User License Agreement", FontSize = 15, FontWeight = FontWeight.Bold, Margin = new Thickness(0, 12, 0, 0) });
        foreach (var paragraph in BriveTraEulaText.Paragraphs)
            panel.Children.Add(new TextBlock { Text = paragraph, TextWrapping = TextWrapping.Wrap });

        await ShowContentDialogAsync("License & Risk Disclosure", new ScrollViewer { Content = panel }, 640, 560);
    }

    private async void Contact_sales_Click(object? sender, RoutedEventArgs e) =>
        await OpenOrExplainAsync(Brand.ContactSalesUrl, "Contact Sales");

    private async void HelpPage_Click(object? sender, RoutedEventArgs e) =>
        await OpenOrExplainAsync(Brand.HelpPageUrl, "Help Page");

    /// <summary>
    /// A support email is preferred and opened as a mailto: address; otherwise the support URL is
    /// used.
    /// </summary>
    private async void ContactUs_Click(object? sender, RoutedEventArgs e) =>
        await OpenOrExplainAsync(!string.IsNullOrWhiteSpace(Brand.SupportEmail) ? "mailto:" + Brand.SupportEmail : Brand.SupportUrl, "Contact Us");

    private async Task OpenOrExplainAsync(string url, string title)
    {
        // A blank address gets an explanatory dialog instead of opening nothing.
        if (string.IsNullOrWhiteSpace(url))
        {
            await ShowMessageDialog(title, "No address is configured for this platform.");
            return;
        }
        OpenUrlSafe(url);
    }

    private async Task ShowContentDialogAsync(string title, Control content, double width, double height)
    {
        // Docked to the bottom and added first, so the content fills the rest of the DockPanel;
        // Escape closes the dialog as well.
        var close = new Button { Content = "Close", HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(12), Padding = new Thickness(16, 4) };
        DockPanel.SetDock(close, Avalonia.Controls.Dock.Bottom);
        var dialog = new Window
        {
            Title = title,
            Width = width,
            Height = height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Icon = CreateAppIcon(),
            Content = new DockPanel { Children = { close, content } }
        };
        close.Click += (_, _) => dialog.Close();
        dialog.KeyDown += (_, args) =>
        {
            if (args.Key == Avalonia.Input.Key.Escape)
                dialog.Close();
        };

        // Modal over the hosting window when one is found, otherwise a free window.
        var owner = FindParentWindow();
        if (owner != null)
            await dialog.ShowDialog(owner);
        else
            dialog.Show();
    }

    // ── Menu-bar buttons ─────────────────────────────────────────────

    private void MenuAiButton_Click(object? sender, RoutedEventArgs e) => AiChatPanelService.Instance.Toggle();

    private void MenuMinimizeButton_Click(object? sender, RoutedEventArgs e)
    {
        if (FindParentWindow() is { } window)
            window.WindowState = WindowState.Minimized;
    }

    private void MenuRestoreButton_Click(object? sender, RoutedEventArgs e)
    {
        if (FindParentWindow() is not { } window)
            return;
        // Full screen or maximized becomes Normal, and any other state becomes Maximized; the
        // state is then never FullScreen, so the window buttons on the menu bar are hidden.
        window.WindowState = window.WindowState is WindowState.FullScreen or WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;
        if (this.FindControl<StackPanel>("WindowControlButtons") is { } buttons)
            buttons.IsVisible = window.WindowState == WindowState.FullScreen;
    }

    private void MenuCloseButton_Click(object? sender, RoutedEventArgs e) => FindParentWindow()?.Close();
}
