/*
 * Fills the main window's menu bar from code: the old entries are cleared, then File, View,
 * Insert, Charts, Tools, Trade, Window and Help are built with localized labels, icons, key
 * gestures and click handlers. Items are tagged with strings such as language codes, toolbar group
 * ids, terminal tab ids or tool ids, and the shared handlers act on those tags. The current
 * language and theme are read once, to decide which items start checked and to set the
 * _selectedLanguageItem and _selectedThemeItem fields. View items that other code may need to
 * update are stored in _viewMenuItems. The Insert menu's indicator list comes from the toolbar
 * configuration when it can be read, and from a fallback builder otherwise.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using ScottPlot;
using ScottPlot.Avalonia;
using Svg.Skia;            // ← SVG رندر
using Svg.Model;
using GARVARIA.Application.Services;
using GARVARIA.Domain;
using GARVARIA.Domain.Branding;
using GARVARIA.Domain.Interface;
using GARVARIA.Domain.Models.Toolbar;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI;
using GARVARIA.UI.Services;
using GARVARIA.UI.ViewModels;
using GARVARIA.UI.Views;
using System.Net.Http;
using ContextMenu = Avalonia.Controls.ContextMenu;
using MenuItem = Avalonia.Controls.MenuItem;
using Separator = Avalonia.Controls.Separator;
using Image = Avalonia.Controls.Image;
using ToolTip = Avalonia.Controls.ToolTip;

namespace GARVARIA.UI.Views.ToolsMenu
{
    public partial class MainMenuView
    {
        /// <summary>
        /// Builds every top-level menu and only attaches them to MainMenu at the end, after the
        /// awaited configuration read. Because the bar is cleared first and the Help subscription
        /// is guarded by a flag, the method can run again to rebuild the whole bar, for example
        /// with new labels.
        /// </summary>
        private async Task BuildMenusAsync()
        {
            // به UI بده یک فریم تا زنده بماند
            await Task.Delay(150);

            // Clearing first means a second call replaces the menus instead of adding a second
            // copy of each one.
            MainMenu.Items.Clear();

            // Labels read through t[...] follow the current language. Labels passed as plain
            // strings, such as "Save" or "New Entry Order", stay in English whatever language is
            // chosen.
            var t = LocalizationService.Instance;

            // Only "Open an Account" has a shortcut (Ctrl+L). The other items pass handler: by
            // name, so they skip the gesture argument.
            var file = Top(t["File"],
                Item("Open an Account",
                     AvaresHelper.Avares("Assets/Login.png"),
                     new KeyGesture(Key.L, KeyModifiers.Control),
                     OpenAccountMenuItem_Click),

                Item("Save",
                     AvaresHelper.Avares("Assets/SocialMedia/save.png"),
                     handler: ExportChartData_Click),

                Item("Save as Picture",
                     AvaresHelper.Avares("Assets/SocialMedia/save-as-picture.png"),
                     handler: SaveAsPicture_Click),

                Sep(),

                Item("Print",
                     AvaresHelper.Avares("Assets/SocialMedia/print.png"),
                     handler: Print_Click),

                Item("Print Preview",
                     AvaresHelper.Avares("Assets/SocialMedia/print.png"),
                     handler: PrintPreview_Click),

                Sep(),

                Item("Login to trade Account",
                     AvaresHelper.Avares("Assets/Login.png"),
                     handler: LoginToTradeAccount_CLick),

                Sep(),

                Item(t["Exit"],
                     AvaresHelper.Avares("Assets/SocialMedia/exit.png"),
                     handler: ExitMenuItem_Click)
            );

            // "Statement" is shown but disabled, so it cannot be clicked.
            var trade = Top(t["Trade"],
                Item("New Entry Order", handler: OpenNewOrder_Click),
                Sep(),
                Item("Open WebTrader",
                     AvaresHelper.Avares("Assets/SocialMedia/visit-our-website.png"),
                     handler: OpenWebTrader_Click),
                Sep(),
                Disabled("Statement")
            );

            // Each language item carries its code as the tag that OnLanguageMenuItemClick
            // receives. It starts checked only when that code equals t.CurrentLanguage.
            var langEn = ItemWithCheck("English", OnLanguageMenuItemClick, "en", t.CurrentLanguage == "en");
            var langFr = ItemWithCheck("French", OnLanguageMenuItemClick, "fr", t.CurrentLanguage == "fr");
            var langEs = ItemWithCheck("Spanish", OnLanguageMenuItemClick, "es", t.CurrentLanguage == "es");
            var langAr = ItemWithCheck("Arabic", OnLanguageMenuItemClick, "ar", t.CurrentLanguage == "ar");
            var langZh = ItemWithCheck("Chinese", OnLanguageMenuItemClick, "zh", t.CurrentLanguage == "zh");
            var langPt = ItemWithCheck("Portuguese", OnLanguageMenuItemClick, "pt", t.CurrentLanguage == "pt");
            var langRu = ItemWithCheck("Russian", OnLanguageMenuItemClick, "ru", t.CurrentLanguage == "ru");
            var langHe = ItemWithCheck("Hebrew", OnLanguageMenuItemClick, "he", t.CurrentLanguage == "he");
            var langHi = ItemWithCheck("Hindi", OnLanguageMenuItemClick, "hi", t.CurrentLanguage == "hi");
            var langJa = ItemWithCheck("Japanese", OnLanguageMenuItemClick, "ja", t.CurrentLanguage == "ja");
            var langUr = ItemWithCheck("Urdu", OnLanguageMenuItemClick, "ur", t.CurrentLanguage == "ur");
            var langFa = ItemWithCheck("Persian", OnLanguageMenuItemClick, "fa", t.CurrentLanguage == "fa");

            // A code with no item falls back to English. For example, "de" selects langEn, which
            // then gets the ✓ icon below even though it was created unchecked.
            _selectedLanguageItem = t.CurrentLanguage switch
            {
                "en" => langEn,
                "fr" => langFr,
                "es" => langEs,
                "ar" => langAr,
                "zh" => langZh,
                "pt" => langPt,
                "ru" => langRu,
                "he" => langHe,
                "hi" => langHi,
                "ja" => langJa,
                "ur" => langUr,
                "fa" => langFa,
                _ => langEn
            };

            // Add a check mark to the selected language item
            if (_selectedLanguageItem != null)
            {
                // Besides its checked state, the selected language shows a bold text ✓ in place of
                // an icon.
                _selectedLanguageItem.Icon = new TextBlock { Text = "✓", FontWeight = Avalonia.Media.FontWeight.Bold };
            }

            // This argument list sets the order shown on screen, which differs from the order the
            // items were created in. Persian, for instance, appears right after Arabic.
            var viewLanguages = TopSvg(t["Languages"], AvaresHelper.Avares("Assets/Icons/languages.svg"),
                langEn, langFr, langEs, langAr, langFa, langZh, langPt, langRu, langHe, langHi, langJa, langUr
            );

            // Every toolbar entry starts checked, whatever the toolbars actually show. "row1" and
            // "row2" go to ToggleToolbar_Click to toggle whole rows. The other tags are group ids
            // handled by ToggleToolbarGroup_Click.
            var viewToolbars = TopSvg(t["Toolbars"], AvaresHelper.Avares("Assets/Icons/toolbars.svg"),
                ItemWithCheck(t["MainToolbar"], ToggleToolbar_Click, "row1", true),
                ItemWithCheck(t["DrawingToolbar"], ToggleToolbar_Click, "row2", true),

                Sep(),

                // گزینه‌های فعال‌سازی گروه‌های داخل toolbar
                ItemWithCheck("Trading", ToggleToolbarGroup_Click, "trading", true),
                ItemWithCheck("Account", ToggleToolbarGroup_Click, "user", true),
                ItemWithCheck("User Management", ToggleToolbarGroup_Click, "userManagement", true),
                ItemWithCheck("Sync", ToggleToolbarGroup_Click, "sync", true),
                ItemWithCheck("Communication", ToggleToolbarGroup_Click, "communication", true),
                ItemWithCheck("Audio", ToggleToolbarGroup_Click, "audio", true),
                ItemWithCheck("Chart Types", ToggleToolbarGroup_Click, "chartModels", true),
                ItemWithCheck("Zoom", ToggleToolbarGroup_Click, "zoom", true),
                ItemWithCheck("Chart Marker", ToggleToolbarGroup_Click, "chart", true),
                ItemWithCheck("Indicators", ToggleToolbarGroup_Click, "indicators", true),
                ItemWithCheck("Darvas Boxes", ToggleToolbarGroup_Click, "darvas", true),
                ItemWithCheck("Templates", ToggleToolbarGroup_Click, "templates", true),
                ItemWithCheck("Monitoring", ToggleToolbarGroup_Click, "monitor", true),
                ItemWithCheck("Appearance", ToggleToolbarGroup_Click, "appearance", true),

                Sep(),

                ItemWithCheck("Cursor Tools", ToggleToolbarGroup_Click, "cursorTools", true),
                ItemWithCheck("Lines", ToggleToolbarGroup_Click, "lines", true),
                ItemWithCheck("Drawing & Fibonacci", ToggleToolbarGroup_Click, "fibonacci", true),
                ItemWithCheck("Timeframes", ToggleToolbarGroup_Click, "timeframes", true)
            );

            // The theme mode is read once, so all three items are checked against the same value.
            var themeMode = ThemeService.Instance.CurrentMode;
            var themeDark = ItemWithCheck("Dark", ChangeThemeMode_Click, "Dark", themeMode == ThemeMode.Dark);
            var themeLight = ItemWithCheck("Light", ChangeThemeMode_Click, "Light", themeMode == ThemeMode.Light);
            var themeAuto = ItemWithCheck("Auto", ChangeThemeMode_Click, "Auto", themeMode == ThemeMode.Auto);

            // A mode other than Dark, Light or Auto falls back to the Dark item. Unlike the
            // language item, no ✓ icon is added here.
            _selectedThemeItem = themeMode switch
            {
                ThemeMode.Dark => themeDark,
                ThemeMode.Light => themeLight,
                ThemeMode.Auto => themeAuto,
                _ => themeDark
            };

            // The submenu title is a fixed string, so it is not translated.
            var darkLightModes = TopSvg("Dark / Light", AvaresHelper.Avares("Assets/Icons/mode_light_dark.svg"),
                themeDark, themeLight, themeAuto
            );

            // Depth of Market is a plain action with no check state and no tag.
            var depthOfMarket = ItemSvg(t["DepthOfMarket"], AvaresHelper.Avares("Assets/Icons/depth_of_market.svg"), ShowDepthOfMarket_Click);
            // The status bar and symbol bar items start checked, and their handlers toggle them.
            var statusBar = ItemSvgWithCheck(t["StatusBar"], AvaresHelper.Avares("Assets/Icons/status_bar.svg"), ToggleStatusBar_Click, true);
            var symbolBar = ItemSvgWithCheck(t["SymbolBar"], AvaresHelper.Avares("Assets/Icons/charts_bar_icon.svg"), ToggleSymbolBar_Click, true);
            // The gestures in this block are Ctrl+U, Ctrl+M, Ctrl+D and Ctrl+N. Where a final
            // string is given, it is the tag OnToggleTool_Click uses to pick the dock, such as
            // "MarketWatchDock" or "NavigatorDock".
            var symbolsMenuItem = ItemSvgWithGesture(t["Symbols"], AvaresHelper.Avares("Assets/Icons/symbols_dollar.svg"), ShowSymbols_Click, new KeyGesture(Key.U, KeyModifiers.Control));
            var marketWatch = ItemSvgWithGesture(t["MarketWatch"], AvaresHelper.Avares("Assets/Icons/market_watch.svg"), OnToggleTool_Click, new KeyGesture(Key.M, KeyModifiers.Control), "MarketWatchDock");
            var printPreview = ItemSvgWithGesture(t["PrintPreview"], AvaresHelper.Avares("Assets/Icons/print_preview.svg"), PrintPreview_Click, new KeyGesture(Key.D, KeyModifiers.Control));
            var navigatorItem = ItemSvgWithGesture(t["Navigator"], AvaresHelper.Avares("Assets/Icons/navigator_tree.svg"), OnToggleTool_Click, new KeyGesture(Key.N, KeyModifiers.Control), "NavigatorDock");
            // Every terminal tab starts checked; each tag is the tab id ToggleTerminalTab_Click
            // acts on. "All" goes through a separate handler rather than a checked item. The dock
            // tabs' check marks are read again each time the submenu opens, since the saved dock
            // state is restored after the menu is built.
            var terminalPanel = TopSvg(t["TerminalPanel"], AvaresHelper.Avares("Assets/Icons/toolbox.svg"),
                ItemSvgWithCheckAndTag("Trade", AvaresHelper.Avares("Assets/Icons/trade.svg"), ToggleTerminalTab_Click, true, "Trade"),
                ItemSvgWithCheckAndTag("History", AvaresHelper.Avares("Assets/Icons/reports.svg"), ToggleTerminalTab_Click, true, "History"),
                ItemSvgWithCheckAndTag("Journal", AvaresHelper.Avares("Assets/Icons/reports.svg"), ToggleTerminalTab_Click, true, "Journal"),
                ItemSvgWithCheckAndTag(t["Alerts"], AvaresHelper.Avares("Assets/Icons/alert.svg"), ToggleTerminalTab_Click, true, "Alerts"),
                ItemSvgWithCheckAndTag(t["Mailbox"], AvaresHelper.Avares("Assets/Icons/mail.svg"), ToggleTerminalTab_Click, true, "Mailbox"),
                Sep(),
                ItemSvgWithCheckAndTag("Fixed Trade", AvaresHelper.Avares("Assets/Icons/fixed_trade.svg"), ToggleTerminalTab_Click, true, "FixedTrade"),
                ItemSvgWithCheckAndTag("Net Trade", AvaresHelper.Avares("Assets/Icons/net_trade.svg"), ToggleTerminalTab_Click, true, "NetTrade"),
                ItemSvgWithCheckAndTag("Calendar", AvaresHelper.Avares("Assets/Icons/calendar.svg"), ToggleTerminalTab_Click, true, "Calendar"),
                ItemSvgWithCheckAndTag("Exposure", AvaresHelper.Avares("Assets/Icons/exposure.svg"), ToggleTerminalTab_Click, true, "Exposure"),
                ItemSvgWithCheckAndTag("Articles", AvaresHelper.Avares("Assets/Icons/articles.svg"), ToggleTerminalTab_Click, true, "Articles"),
                ItemSvgWithCheckAndTag("UniStore", AvaresHelper.Avares("Assets/Icons/unistore.svg"), ToggleTerminalTab_Click, true, "UniStore"),
                Sep(),
                ItemSvg("All", AvaresHelper.Avares("Assets/Icons/toolbox.svg"), ToggleAllTerminalTabs_Click, "All")
            );
            // The handler captures terminalPanel, so it always refreshes this build's submenu.
            terminalPanel.SubmenuOpened += (_, _) =>
            {
                // OfType<MenuItem> skips separators. Only History, Journal, Alerts and Mailbox are
                // refreshed; the other tabs keep their last check state. If FindMainViewInTree
                // returns null, the `== true` comparison gives false, so those tabs show
                // unchecked.
                foreach (var item in terminalPanel.Items.OfType<MenuItem>())
                    if (item.Tag is "History" or "Journal" or "Alerts" or "Mailbox")
                        ShowTerminalTabCheck(item, (string)item.Tag, FindMainViewInTree()?.IsToolVisible((string)item.Tag) == true);
            };

            // Alt+M does not clash with Market Watch's Ctrl+M, because the modifiers differ.
            var chats = ItemSvgWithGesture(t["Chats"], AvaresHelper.Avares("Assets/Icons/chats.svg"), OnShowTool_Click, new KeyGesture(Key.M, KeyModifiers.Alt), "Chats");

            // The Reports item opens the tool tagged "HistoryTool" through OnShowTool_Click.
            var reports = ItemSvgWithGesture(t["Reports"], AvaresHelper.Avares("Assets/Icons/reports.svg"), OnShowTool_Click, new KeyGesture(Key.E, KeyModifiers.Alt), "HistoryTool");

            // F11 is bound with no modifier key.
            var fullscreen = ItemSvgWithGesture(t["Fullscreen"], AvaresHelper.Avares("Assets/Icons/fullscreen.svg"), ToggleFullscreen_Click, new KeyGesture(Key.F11, KeyModifiers.None));
            // Tick Chart goes through its own handler with the tag "Ticks", unlike the other tools
            // in this block.
            var tickChart = ItemSvg(t["TickChart"], AvaresHelper.Avares("Assets/Icons/tick_chart.svg"), ShowTickChart_Click, "Ticks");
            var tradePanelItem = ItemSvg(t["TradePanel"], AvaresHelper.Avares("Assets/Icons/trade_panel.svg"), OnToggleTool_Click, "Trade");
            var newsToolItem = ItemSvg(t["News"], AvaresHelper.Avares("Assets/Icons/news.svg"), OnToggleTool_Click, "NewsTool");
            var dataWindowItem = ItemSvg(t["DataWindow"], AvaresHelper.Avares("Assets/Icons/data_window.svg"), OnToggleTool_Click, "DataWindow");
            // Each build assigns these keys again, so the stored entries point to the newest
            // items. Keys don't always match the item's tag: the navigator is stored under
            // "Navigator" while its tag is "NavigatorDock".
            _viewMenuItems["Navigator"] = navigatorItem;
            _viewMenuItems["MarketWatch"] = marketWatch;
            _viewMenuItems["Ticks"] = tickChart;
            _viewMenuItems["Trade"] = tradePanelItem;
            _viewMenuItems["News"] = newsToolItem;
            _viewMenuItems["DataWindow"] = dataWindowItem;
            _viewMenuItems["StatusBar"] = statusBar;
            _viewMenuItems["SymbolBar"] = symbolBar;
            _viewMenuItems["Symbols"] = symbolsMenuItem;
            _viewMenuItems["TerminalPanel"] = terminalPanel;
            _viewMenuItems["Chats"] = chats;
            _viewMenuItems["Reports"] = reports;

            // Separators split the View menu into groups: languages and theme, bars, symbols,
            // docked tools, chats, chart tools, fullscreen and the two reset actions.
            var view = Top(t["View"],
                viewLanguages,
                darkLightModes,
                Sep(),
                viewToolbars,
                statusBar,
                symbolBar,
                Sep(),
                symbolsMenuItem,
                depthOfMarket,
                Sep(),
                marketWatch,
                printPreview,
                navigatorItem,
                terminalPanel,
                Sep(),
                chats,
                Sep(),
                tickChart,
                dataWindowItem,
                Sep(),
                fullscreen,
                Sep(),
                ItemSvg(t["ResetToolbar"], AvaresHelper.Avares("Assets/Icons/sync.svg"), ResetToolbar_Click),
                ItemSvg(t["ResetInterface"], AvaresHelper.Avares("Assets/Icons/settings.svg"), ResetInterface_Click)
            );

            // Every path below, including the exception path, assigns indicatorMenu, so the Insert
            // menu always gets a submenu.
            MenuItem indicatorMenu;
            try
            {
                // If App.Services is null, or the service is not registered, configService is null
                // and the fallback menu is used.
                var configService = App.Services?.GetService<ToolbarConfigurationService>();
                if (configService != null)
                {
                    // This is the only awaited call after the delay. The menu bar is still empty
                    // while it runs, because nothing is added until the end.
                    var config = await configService.GetConfigurationAsync();
                    // The search runs across all rows and takes the first group whose Id is
                    // "indicators". If a later row has the same id, that group is ignored.
                    var indicatorsGroup = config.Rows
                        .SelectMany(r => r.Groups)
                        .FirstOrDefault(g => g.Id == "indicators");

                    if (indicatorsGroup != null)
                    {
                        // The indicator list comes from the children of the "addIndicator" item in
                        // that group.
                        var addIndicatorItem = indicatorsGroup.Items.FirstOrDefault(i => i.Id == "addIndicator");
                        // A missing or empty child list gives the fallback menu, so Insert never
                        // shows an empty submenu.
                        if (addIndicatorItem?.Children != null && addIndicatorItem.Children.Any())
                            indicatorMenu = BuildIndicatorMenuFromConfig(addIndicatorItem.Children);
                        else
                            indicatorMenu = BuildFallbackIndicatorMenu();
                    }
                    else
                    {
                        // No "indicators" group in any row also leads to the fallback.
                        indicatorMenu = BuildFallbackIndicatorMenu();
                    }
                }
                else
                {
                    // Without the configuration service, the fallback is the only source of
                    // indicator entries.
                    indicatorMenu = BuildFallbackIndicatorMenu();
                }
            }
            catch (Exception)
            {
                // Any exception while reading the configuration or building from it is swallowed,
                // and the fallback is used.
                indicatorMenu = BuildFallbackIndicatorMenu();
            }

            // Insert holds just one entry: the indicator submenu chosen above.
            var identify = Top(t["Insert"],
                indicatorMenu
            );

            // ── Charts ──
            var charts = Top(t["Charts"],
                Disabled("Add Indicator"),
                Disabled("Edit/Delete Indicators"),
                Sep(),
                Disabled("Add Object"),
                Disabled("Edit/Delete Objects"),
                Sep(),
                Disabled("Display Darvas Boxes"));
            // The Charts menu is disabled and hidden. It is still added to the bar below, but it
            // takes up no visible slot.
            charts.IsEnabled = false;
            charts.IsVisible = false;



            // In Tools only "Monitoring" is active; it opens TaskManager_Click.
            var tools = Top(t["Tools"],
                Disabled("Strategy Tester Agents Manager"),
                Item("Monitoring", AvaresHelper.Avares("Assets/TaskManager.png"), handler: TaskManager_Click),
                Disabled("Global Variables")
            );

            // The Window menu opens tools with OnShowTool_Click, using tags such as "MarketWatch"
            // and "Navigator". These differ from the dock tags the View menu passes to
            // OnToggleTool_Click.
            var window = Top(t["Window"],
                ItemSvg(t["Mailbox"], AvaresHelper.Avares("Assets/Icons/mail.svg"), OnShowTool_Click, "MailboxTool"),
                ItemSvg(t["Alerts"], AvaresHelper.Avares("Assets/Icons/alert.svg"), OnShowTool_Click, "AlertsTool"),
                Sep(),
                ItemSvg(t["MarketWatch"], AvaresHelper.Avares("Assets/Icons/market_watch.svg"), OnShowTool_Click, "MarketWatch"),
                ItemSvg(t["Navigator"], AvaresHelper.Avares("Assets/Icons/navigator_tree.svg"), OnShowTool_Click, "Navigator"),
                ItemSvg(t["TradePanel"], AvaresHelper.Avares("Assets/Icons/trade_panel.svg"), OnShowTool_Click, "Trade"),
                Sep(),
                ItemSvg(t["TickChart"], AvaresHelper.Avares("Assets/Icons/tick_chart.svg"), ShowTickChart_Click, "Ticks"),
                ItemSvg(t["News"], AvaresHelper.Avares("Assets/Icons/news.svg"), OnShowTool_Click, "News"),
                ItemSvg(t["DataWindow"], AvaresHelper.Avares("Assets/Icons/data_window.svg"), OnShowTool_Click, "DataWindow")
            );

            // برای بار اول لیست راهنما را بساز (و پر باشد)
            _helpMenuItem = Top(t["Help"]);
            // Null entries from BuildHelpChildren are skipped, so the Help menu only contains real
            // items.
            foreach (var item in BuildHelpChildren())
                if (item != null)
                    _helpMenuItem.Items.Add(item);

            // وقتی آدرس‌ها تغییر کردند، منو را دوباره بساز
            if (!_helpUpdateSubscribed)
            {
                // The flag is set before subscribing, so repeated builds attach
                // OnBrandLinksChanged to BrandLinks.Updated only once.
                _helpUpdateSubscribed = true;
                // The handler stays attached after this method returns, so link updates can reach
                // the Help menu after the bar is built.
                BrandLinks.Updated += OnBrandLinksChanged;
            }


            // اضافه به نوار منو
            MainMenu.Items.Add(file);
            // Items are added in display order: File, View, Insert, Charts, Tools, Trade, Window,
            // Help. Changing the order of these calls reorders the bar.
            MainMenu.Items.Add(view);
            // The Insert menu follows View.
            MainMenu.Items.Add(identify);
            // Charts sits in its place in the bar even though it is hidden.
            MainMenu.Items.Add(charts);
            // Tools comes before Trade in the bar, though Trade is built much earlier.
            MainMenu.Items.Add(tools);
            // Trade is added here, after Tools.
            MainMenu.Items.Add(trade);
            // Window is the last menu before Help.
            MainMenu.Items.Add(window);
            // _helpMenuItem is kept in a field, not a local, so its children can be rebuilt in
            // place later without rebuilding the whole bar.
            MainMenu.Items.Add(_helpMenuItem);
        }
    }
}
