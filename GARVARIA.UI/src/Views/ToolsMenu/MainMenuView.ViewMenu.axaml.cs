/*
 * Handles the main menu's view and tool commands. Indicator items turn their Tag into a
 * ChartToolbarAction sent through ChartToolbarBridge, tool items open the symbol, tick and
 * depth-of-market views, and toggle items flip per-view flags and apply them to controls found by
 * searching the window's visual tree. The toggles keep their state in fields of this class
 * (_toolbarVisibility, _toolbarGroupVisibility, _statusBarVisible, _symbolBarVisible,
 * _selectedThemeItem), and each click redraws the item's check mark as well as updating the target
 * control. The constructor waits for Loaded to signal MdiChartService and build the menu in code,
 * then rebuilds it on every BrandIconService update until the view unloads, while Help submenu
 * rebuilds go through a flag-guarded dispatcher post.
 */
using System;
using System.Diagnostics;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GARVARIA.Domain.Interface;
using GARVARIA.Domain.Models;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI.Helpers;
using GARVARIA.UI.Services;
using GARVARIA.UI.ViewModels;
using GARVARIA.UI.Views.ToolWindow;
using GARVARIA.UI.Views.ToolWindow.Chart;

namespace GARVARIA.UI.Views.ToolsMenu;

public partial class MainMenuView : UserControl
{
    #region methods

    // فعال‌سازی اندیکاتور انتخاب‌شده در جدول چارت مرتبط
    private void AddIndicator_Click(object? sender, RoutedEventArgs e)
    {
        // Only menu items with a non-blank string Tag take part; any other sender or an empty tag
        // does nothing.
        if (sender is MenuItem mi && mi.Tag is string tag && !string.IsNullOrWhiteSpace(tag))
        {
            // Short menu tags are translated to the ChartToolbarAction member names, for example
            // "AddRSI" becomes "AddRelativeStrengthIndex". The many identity entries and the
            // default arm pass the tag through unchanged, so a tag that already equals an enum
            // member name needs no entry. "AddAverageDirectionalMovementIndex" is mapped the other
            // way, to the short "AddADX".
            var mapped = tag switch
            {
                "AddRSI" => "AddRelativeStrengthIndex",
                "AddCCI" => "AddCommodityChannelIndex",
                "AddAMA" => "AddAdaptiveMovingAverage",
                "AddADXW" => "AddAverageDirectionalMovementIndexWilder",
                "AddSAR" => "AddParabolicSAR",
                "AddWPR" => "AddWilliamsPercentRange",
                "AddVIDYA" => "AddVariableIndexDynamicAverage",
                "AddTEMA" => "AddTripleExponentialMovingAverage",
                "AddTRIX" => "AddTripleExponentialAverage",
                "AddDEMA" => "AddDoubleExponentialMovingAverage",
                "AddFrAMA" => "AddFractalAdaptiveMovingAverage",
                "AddIchimoku" => "AddIchimokuKinkoHyo",
                "AddStdDev" => "AddStandardDeviation",
                "AddATR" => "AddAverageTrueRange",
                "AddOsMA" => "AddMovingAverageOfOscillator",
                "AddStochastic" => "AddStochasticOscillator",
                "AddVolume" => "AddVolumes",
                "AddAverageDirectionalMovementIndex" => "AddADX",
                "AddRainbowMovingAverage" => "AddRainbowMovingAverage",
                "AddRainbowOscillator" => "AddRainbowOscillator",
                "AddTypicalPrice" => "AddTypicalPrice",
                "AddWeightedClose" => "AddWeightedClose",
                "AddMedianPrice" => "AddMedianPrice",
                "AddPerformanceIndex" => "AddPerformanceIndex",
                "AddVolumeOscillator" => "AddVolumeOscillator",
                "AddKlingerVolumeOscillator" => "AddKlingerVolumeOscillator",
                "AddPriceVolumeTrend" => "AddPriceVolumeTrend",
                "AddTradeVolumeIndex" => "AddTradeVolumeIndex",
                "AddVolumeROC" => "AddVolumeROC",
                "AddPositiveVolumeIndex" => "AddPositiveVolumeIndex",
                "AddNegativeVolumeIndex" => "AddNegativeVolumeIndex",
                "AddEaseOfMovement" => "AddEaseOfMovement",
                "AddMassIndex" => "AddMassIndex",
                "AddDetrendedPriceOscillator" => "AddDetrendedPriceOscillator",
                "AddLinearRegressionForecast" => "AddLinearRegressionForecast",
                "AddLinearRegressionSlope" => "AddLinearRegressionSlope",
                "AddLinearRegressionIntercept" => "AddLinearRegressionIntercept",
                "AddLinearRegressionRSquared" => "AddLinearRegressionRSquared",
                "AddPriceOscillator" => "AddPriceOscillator",
                "AddChandeMomentumOscillator" => "AddChandeMomentumOscillator",
                "AddChaikinMoneyFlow" => "AddChaikinMoneyFlow",
                "AddVerticalHorizontalFilter" => "AddVerticalHorizontalFilter",
                "AddComparativeRelativeStrength" => "AddComparativeRelativeStrength",
                "AddSwingIndex" => "AddSwingIndex",
                "AddAccumulativeSwingIndex" => "AddAccumulativeSwingIndex",
                "AddHighMinusLow" => "AddHighMinusLow",
                "AddHighLowBands" => "AddHighLowBands",
                "AddFractalChaosBands" => "AddFractalChaosBands",
                "AddFractalChaosOscillator" => "AddFractalChaosOscillator",
                "AddStochasticMomentumIndex" => "AddStochasticMomentumIndex",
                "AddUltimateOscillator" => "AddUltimateOscillator",
                "AddVariableMovingAverage" => "AddVariableMovingAverage",
                "AddTimeSeriesMovingAverage" => "AddTimeSeriesMovingAverage",
                "AddTriangularMovingAverage" => "AddTriangularMovingAverage",
                "AddWellesWilderSmoothing" => "AddWellesWilderSmoothing",
                "AddPrimeNumberBands" => "AddPrimeNumberBands",
                "AddPrimeNumberOscillator" => "AddPrimeNumberOscillator",
                "AddHistoricalVolatility" => "AddHistoricalVolatility",
                _ => tag
            };

            // The generic Enum.TryParse used here is case-sensitive, so a tag that matches no
            // member exactly, such as "addrsi", sends nothing.
            if (Enum.TryParse(mapped, out ChartToolbarAction ua))
                ChartToolbarBridge.Instance.SendToolbarAction(ua);
        }
    }

    // اجرای فرمان چاپ برای فایل مشخص شده در محیط‌های مختلف
    private void PrintFileCrossPlatform(string filePath)
    {
        // Starting the process can throw, for example when no application is registered for the
        // file type. The catch keeps that inside this method, so the caller gets no result either
        // way.
        try
        {
            // Only Windows gets the shell "print" verb, which asks the file's registered
            // application to print it.
            if (OperatingSystem.IsWindows())
            {
                // UseShellExecute must be true for Verb to take effect and for a document path,
                // rather than an executable, to be accepted as FileName.
                Process.Start(new ProcessStartInfo
                {
                    FileName = filePath,
                    Verb = "print",
                    UseShellExecute = true
                });
            }
            else if (OperatingSystem.IsMacOS())
            {
                // On macOS the file is handed to the system "open" command, which opens it in its
                // default application rather than sending it to a printer.
                Process.Start("open", filePath);
            }
            else if (OperatingSystem.IsLinux())
            {
                // On Linux, xdg-open likewise opens the file with the desktop's default handler.
                Process.Start("xdg-open", filePath);
            }
            else
            {
                // Generic fallback: try opening with default handler
                Process.Start(new ProcessStartInfo
                {
                    FileName = filePath,
                    UseShellExecute = true
                });
            }
        }
        catch (Exception)
        { }
    }

    // نمایش پنجره نماد‌های بازار از منوی ابزار
    private void ShowSymbols_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            // A new, independent SymbolsWindow is created on every click, so repeated clicks open
            // several windows.
            var view = new SymbolsWindow();
            view.Show();
        }
        catch (Exception exception)
        { }
    }

    // نمایش تب تیک‌ها در پنجره نماد‌های بازار از میز کار فعال
    private void ShowTickChart_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Listeners are asked to show the dock with this id first, so that the SymbolsView
            // searched for below has a chance to exist.
            ShowToolRequested?.Invoke(this, "MarketWatchDock");
            var tl = TopLevel.GetTopLevel(this);
            // Without a top-level there is no visual tree to search, so the tab cannot be
            // switched.
            if (tl == null)
            {
                return;
            }

            // Posting at Loaded priority lets the dispatcher run pending layout work first. This
            // gives a view created by the request above time to join the visual tree before the
            // search.
            Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    // Only the first SymbolsView under the top-level is switched; if none is
                    // found, nothing changes.
                    var symbolsView = tl.GetVisualDescendants().OfType<SymbolsView>().FirstOrDefault();
                    symbolsView?.SetActiveTab("Ticks");
                }
                catch (Exception exception)
                { }
            }, DispatcherPriority.Loaded);
        }
        catch (Exception exception)
        { }
    }

    // نمایش Depth of Market برای نماد جاری
    private void ShowDepthOfMarket_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            // The main view model is found by walking up to the main view. If it is missing, or
            // its DataContext has another type, the click does nothing.
            if (this.FindMainViewInTree()?.DataContext is not MainViewModel mainVm) return;

            var currentSymbol = mainVm.SymbolsViewModel.GetCurrentSelectedSymbol();
            // Depth of market needs a selected symbol with a non-empty Symbol code.
            if (currentSymbol == null || string.IsNullOrEmpty(currentSymbol.Symbol)) return;

            // Each click builds a fresh view model, initialised with the current symbol before it
            // is bound, so the window shows that symbol from its first render.
            var vm = new DepthOfMarketViewModel();
            vm.Initialize(currentSymbol);

            WindowPinningHelper.ShowPinnedToMain(new DepthOfMarketWindow { DataContext = vm });
        }
        catch (Exception exception)
        { }
    }
    #endregion

    #region Events

    // تغییر زبان برنامه و اعمال لایه جدید
    private async void ChangeLanguage_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is MenuItem mi && mi.Tag is string tag)
        {
            if (tag.ToLower() == "en")
            {
            }
            else if (tag.ToLower() == "fa")
            {
            }
        }
    }

    // Shows a beautifully styled dialog asking the user to confirm the language switch and automatic restart.
    private async Task<bool> ShowLanguageChangeConfirmationDialog(string targetLangCode, string newLanguageName)
    {
        try
        {
            // Without an owner window, ShowDialog cannot run, so the switch is reported as not
            // confirmed.
            var parentWindow = this.FindParentWindow();
            if (parentWindow == null) return false;

            // Load localized strings from the new target language file
            var strings = await LanguageSelectorView.LoadLanguageStringsAsync(targetLangCode);
            // Falls back to the key itself when the table is null, lacks the key, or holds a blank
            // value. For example, a missing "OK" entry makes the button read "OK".
            string getString(string key)
            {
                if (strings != null && strings.TryGetValue(key, out var val) && !string.IsNullOrWhiteSpace(val))
                    return val;
                return key;
            }

            var dialog = new Window
            {
                Width = 420,
                Height = 220,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                CanResize = false,
                ShowInTaskbar = false,
                Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#1E1E1E")),
                BorderThickness = new Avalonia.Thickness(1),
                BorderBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#333333"))
            };

            // The layout direction follows the target language's display name: a name containing
            // the Persian-script text lays the dialog out right to left, and anything else,
            // including a blank name, left to right.
            if (!string.IsNullOrWhiteSpace(newLanguageName) && newLanguageName.Contains("فارسی"))
                dialog.FlowDirection = FlowDirection.RightToLeft;
            else
                dialog.FlowDirection = FlowDirection.LeftToRight;

            var container = new StackPanel
            {
                Margin = new Avalonia.Thickness(24),
                Spacing = 20
            };

            var titleTextBlock = new TextBlock
            {
                Text = getString("Language"),
                FontSize = 16,
                FontWeight = Avalonia.Media.FontWeight.Bold,
                Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FFFFFF")),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
            };

            // The localized message is used as a format string with newLanguageName as argument
            // {0}. If the key is missing, the literal key text is shown instead.
            var messageTextBlock = new TextBlock
            {
                Text = string.Format(getString("ChangeLanguageToXMessage"), newLanguageName),
                FontSize = 14,
                Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#CCCCCC")),
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                TextAlignment = Avalonia.Media.TextAlignment.Center,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
            };

            var buttonsPanel = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 12,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
            };

            var okButton = new Button
            {
                Content = getString("OK"),
                Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#26A69A")),
                Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FFFFFF")),
                Padding = new Avalonia.Thickness(20, 8),
                BorderThickness = new Avalonia.Thickness(0),
                CornerRadius = new Avalonia.CornerRadius(6),
                Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
                FontWeight = Avalonia.Media.FontWeight.SemiBold
            };

            var cancelButton = new Button
            {
                Content = getString("Cancel"),
                Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#333333")),
                Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#E0E0E0")),
                Padding = new Avalonia.Thickness(20, 8),
                BorderThickness = new Avalonia.Thickness(0),
                CornerRadius = new Avalonia.CornerRadius(6),
                Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
                FontWeight = Avalonia.Media.FontWeight.SemiBold
            };

            // Stays false unless OK is clicked, so closing the window by other means counts as a
            // refusal.
            bool result = false;

            // The handlers set the captured result before closing, which makes it final by the
            // time ShowDialog's task completes.
            okButton.Click += (_, _) =>
            {
                result = true;
                dialog.Close();
            };

            cancelButton.Click += (_, _) =>
            {
                result = false;
                dialog.Close();
            };

            buttonsPanel.Children.Add(okButton);
            buttonsPanel.Children.Add(cancelButton);

            container.Children.Add(titleTextBlock);
            container.Children.Add(messageTextBlock);
            container.Children.Add(buttonsPanel);

            dialog.Content = container;

            // Awaiting ShowDialog keeps the method suspended until the dialog closes, with the
            // owner window blocked meanwhile.
            await dialog.ShowDialog(parentWindow);
            return result;
        }
        catch (Exception exception)
        {
            // Any exception while building or showing the dialog is written to the debug output,
            // and true is returned, the same value as pressing OK.
            Debug.WriteLine($"[MainMenuView] Error showing language change dialog: {exception.Message}");
            return true;
        }
    }

    // تغییر حالت تم به تاریک یا روشن از منو
    private void ChangeThemeMode_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is MenuItem mi && mi.Tag is string tag)
        {
            // Only one theme item carries the check mark: the previously chosen item's icon is
            // cleared before the clicked one receives it.
            if (_selectedThemeItem != null)
            {
                _selectedThemeItem.Icon = null;
            }

            var checkIcon = new TextBlock
            {
                Text = "✓",
                FontWeight = FontWeight.Bold,
            };
            // A new TextBlock is created for each item because an Avalonia control can belong to
            // only one parent at a time.
            mi.Icon = checkIcon;

            // The clicked item is remembered so the next theme click can remove its check mark.
            _selectedThemeItem = mi;
            try
            {
                // Any tag other than "Dark", "Light" or "Auto" falls back to Dark. The check mark
                // has already moved before SetMode runs, even if that call fails.
                var mode = tag switch
                {
                    "Dark" => ThemeMode.Dark,
                    "Light" => ThemeMode.Light,
                    "Auto" => ThemeMode.Auto,
                    _ => ThemeMode.Dark
                };
                ThemeService.Instance.SetMode(mode);
            }
            catch (Exception exception)
            { }
        }
    }

    // روشن یا خاموش کردن نمایش تولبار بر اساس وضعیت منو
    private void ToggleToolbar_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is MenuItem mi && mi.Tag is string rowId)
        {
            // Rows start as visible when they have no stored entry, so the first click on a row id
            // stores false and hides it, and the second shows it again.
            _toolbarVisibility[rowId] = !_toolbarVisibility.GetValueOrDefault(rowId, true);
            bool isVisible = _toolbarVisibility[rowId];

            // The check mark is updated from the stored flag even when no matching toolbar panel
            // is found below.
            mi.Icon = isVisible ? new TextBlock
            {
                Text = "✓",
                FontWeight = FontWeight.Bold,
            } : null;

            try
            {
                var tl = TopLevel.GetTopLevel(this);
                if (tl != null)
                {
                    // Only the first StackPanel bound to a ToolbarRowViewModel with this id is
                    // changed; other panels with the same id keep their visibility.
                    var toolbarPanel = tl.GetVisualDescendants()
                        .OfType<StackPanel>()
                        .FirstOrDefault(sp => sp.DataContext is ToolbarRowViewModel vm && vm.Id == rowId);

                    if (toolbarPanel != null)
                    {
                        toolbarPanel.IsVisible = isVisible;
                    }
                }
            }
            catch (Exception exception)
            { }
        }
    }

    // نمایش یا پنهان کردن گروه مشخص شده از تولبار
    private void ToggleToolbarGroup_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is MenuItem mi && mi.Tag is string groupId)
        {
            // Same default as for rows: an unseen group id counts as visible, so the first click
            // hides the group.
            _toolbarGroupVisibility[groupId] = !_toolbarGroupVisibility.GetValueOrDefault(groupId, true);
            bool isVisible = _toolbarGroupVisibility[groupId];

            mi.Icon = isVisible ? new TextBlock
            {
                Text = "✓",
                FontWeight = FontWeight.Bold,
            } : null;

            try
            {
                var tl = TopLevel.GetTopLevel(this);
                if (tl != null)
                {
                    // Unlike rows, every panel bound to a matching group view model is collected,
                    // so all copies of the group change together.
                    var groupPanels = tl.GetVisualDescendants()
                        .OfType<StackPanel>()
                        .Where(sp => sp.DataContext is ToolbarGroupViewModel vm && vm.Id == groupId)
                        .ToList();

                    if (groupPanels.Count > 0)
                    {
                        // Through the group's view model, which the toolbar's customize window
                        // reads and puts back after it reloads the toolbar.
                        foreach (var groupPanel in groupPanels)
                        {
                            ((ToolbarGroupViewModel)groupPanel.DataContext!).IsGroupVisible = isVisible;
                        }
                    }
                }
            }
            catch (Exception exception)
            { }
        }
    }

    // نمایش یا پنهان کردن نوار وضعیت
    private void ToggleStatusBar_Click(object? sender, RoutedEventArgs e)
    {
        // The flag is toggled first; both the menu icon and the status bar are then set from the
        // same new value.
        _statusBarVisible = !_statusBarVisible;

        if (sender is MenuItem mi)
        {
            // The visible state shows a check mark beside the status-bar icon, and the hidden
            // state shows the icon alone. Fresh icon controls are built on every click because a
            // control can have only one parent.
            mi.Icon = _statusBarVisible
                ? new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children =
                        {
                            new TextBlock
                            {
                                Text = "✓ ",
                                FontWeight = FontWeight.Bold,
                            },
                            SvgIconProvider.CreateIcon("status_bar", 16, 16)
                        }
                }
                : SvgIconProvider.CreateIcon("status_bar", 16, 16);
        }

        try
        {
            var topLevel = TopLevel.GetTopLevel(this);

            // The status bar is found by type first, and only if no StatusBarView is in the tree
            // does the search fall back to a control named "StatusBarView". If both searches fail,
            // only the menu icon changes.
            var statusBarView = topLevel?
                .GetVisualDescendants()
                .OfType<StatusBarView>()
                .FirstOrDefault();

            if (statusBarView != null)
            {
                statusBarView.IsVisible = _statusBarVisible;
            }
            else
            {
                var statusBarControl = topLevel?
                    .GetVisualDescendants()
                    .OfType<Control>()
                    .FirstOrDefault(c => c.Name == "StatusBarView");

                if (statusBarControl != null)
                    statusBarControl.IsVisible = _statusBarVisible;
            }
        }
        catch (Exception exception)
        { }
    }

    // نمایش یا پنهان کردن نوار نماد‌های بالای میز کار
    private void ToggleSymbolBar_Click(object? sender, RoutedEventArgs e)
    {
        // Toggled before use, like the status-bar flag, so the icon and the bar cannot disagree
        // after a click.
        _symbolBarVisible = !_symbolBarVisible;

        if (sender is MenuItem mi)
        {
            mi.Icon = _symbolBarVisible
                ? new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children =
                        {
                            new TextBlock
                            {
                                Text = "✓ ",
                                FontWeight = FontWeight.Bold,
                            },
                            SvgIconProvider.CreateIcon("charts_bar_icon", 16, 16)
                        }
                }
                : SvgIconProvider.CreateIcon("charts_bar_icon", 16, 16);
        }

        try
        {
            var topLevel = TopLevel.GetTopLevel(this);

            // The symbol tab bar is located only by its control name, and only the first match is
            // changed.
            var symbolTabBar = topLevel?
                .GetVisualDescendants()
                .OfType<Control>()
                .FirstOrDefault(c => c.Name == "SymbolTabBar");

            if (symbolTabBar != null)
                symbolTabBar.IsVisible = _symbolBarVisible;
        }
        catch (Exception exception)
        { }
    }
    #endregion

    #region Build Method
    // سازنده نمای منوی اصلی که زبان، تم و تولبار را به‌صورت کدنویسی می‌سازد
    public MainMenuView()
    {
        InitializeComponent();

        // Whenever the brand icon changes, the whole menu is rebuilt so its icons pick up the new
        // image.
        BrandIconService.Updated += OnBrandIconUpdated;
        // Unsubscribing on Unloaded stops the service's event from calling back into a view that
        // has left the tree.
        this.Unloaded += (_, _) => BrandIconService.Updated -= OnBrandIconUpdated;

        // Menu building waits for Loaded so that it runs once the view is attached. Each Loaded
        // first tells MdiChartService the menu is ready for its subscription, then builds the
        // menu.
        this.Loaded += async (_, _) =>
        {
            MdiChartService.Instance.SignalMenuSubscriptionReady();
            await BuildMenuFromCodeAsync();
        };
    }

    /// <summary>
    /// Defers Help submenu rebuild to the next idle slot so the parent MenuItem is not
    /// mutated while Avalonia's NativeMenu exporter still reads ItemsSource/MenuItems.
    /// </summary>
    private void RebuildHelpMenuDeferred()
    {
        // A rebuild already queued will pick up the current state, so further requests before it
        // runs collapse into that single pass.
        if (_helpRebuildScheduled)
            return;

        _helpRebuildScheduled = true;
        // Background priority runs the rebuild only after input, layout and render work queued
        // ahead of it.
        Dispatcher.UIThread.Post(RebuildHelpMenu, DispatcherPriority.Background);
    }

    private void RebuildHelpMenu()
    {
        // The flag is cleared before rebuilding, so a request made during or after this pass
        // queues another one instead of being dropped.
        _helpRebuildScheduled = false;
        try
        {
            // Returns when the Help item has not been created yet; nothing is rebuilt until it
            // exists.
            if (_helpMenuItem == null)
                return;

            // Clears the submenu first so the rebuilt children replace the old ones instead of
            // being added after them; null entries from BuildHelpChildren are skipped.
            _helpMenuItem.Items.Clear();
            foreach (var child in BuildHelpChildren())
            {
                if (child != null)
                    _helpMenuItem.Items.Add(child);
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[MainMenu] RebuildHelpMenu error: {ex.Message}");
        }
    }

    /// <summary>
    /// Wraps a bitmap in a new 16 by 16 Image for use as a menu icon. Each call returns its own
    /// control, so one bitmap can serve several menu items.
    /// </summary>
    internal static Image MenuIconImage(Bitmap b) => new()
    {
        Source = b,
        Width = 16,
        Height = 16
    };
    #endregion
    /// <summary>
    /// Called by BrandIconService.Updated; each update triggers a full asynchronous menu rebuild on
    /// this view.
    /// </summary>
    private async void OnBrandIconUpdated()
    {
        await BuildMenuFromCodeAsync();
    }
}
