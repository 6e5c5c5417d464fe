/*
 * Part of MainMenuView. It has click handlers that open the update, task manager, about and
 * welcome windows, a builder for a print preview window, static factories that build the view's
 * MenuItems, and a routine that syncs view-menu check marks with tool visibility. Each window
 * handler looks for the Window that hosts this control. If it finds one, it shows the new window
 * as a dialog over it; otherwise it shows the window modeless. The factories combine header,
 * optional Tag, click handler, icon, input gesture, checkbox toggle and disabled state. PNG icons
 * load through AssetLoader. SVG icons are created by SvgIconProvider from the bare file name of
 * the given path.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Input;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Interactivity;
using Avalonia.Platform;
using GARVARIA.Application.Update;
using GARVARIA.Infrastructure.Services;

namespace GARVARIA.UI.Views.ToolsMenu
{
    public partial class MainMenuView : UserControl
    {
        /// <summary>
        /// Asks the UpdateService singleton for an update and opens UpdateWindow only when the
        /// check returns true and LatestUpdate is set. Otherwise it shows the current version in a
        /// message. The whole body sits in the try, so any exception in the check or in showing
        /// either window ends in the failure message.
        /// </summary>
        private async void CheckForUpdate_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                // Resolved before the await. It is null when the top level hosting this view is
                // not a Window, which selects the modeless path.
                var owner = TopLevel.GetTopLevel(this) as Window;
                var hasUpdate = await UpdateService.Instance.CheckForUpdateAsync();
                // A true result with a null LatestUpdate falls through to the "latest version"
                // message rather than opening an empty window.
                if (hasUpdate && UpdateService.Instance.LatestUpdate != null)
                {
                    var win = new UpdateWindow(UpdateService.Instance.LatestUpdate, ThemeService.Instance);
                    // ShowDialog needs an owner. Without one the window opens modeless and the
                    // handler returns at once instead of waiting for it to close.
                    if (owner != null) await win.ShowDialog(owner);
                    else win.Show();
                }
                else
                {
                    await ShowMessageDialog("No Updates Available",
                        $"You are running the latest version (v{UpdateService.Instance.CurrentVersion}).");
                }
            }
            catch
            {
                // This message also appears when building or showing UpdateWindow throws, not only
                // when the network check fails.
                await ShowMessageDialog("Update Check Failed",
                    "Could not check for updates. Please check your internet connection and try again.");
            }
        }

        /// <summary>
        /// Builds the window but does not show it; the caller does that. The window takes over bmp
        /// and disposes it on close, so the caller must not dispose or reuse it. Printing uses
        /// imagePath, not the bitmap, so both must refer to the same image.
        /// </summary>
        private Window BuildPrintPreviewWindow(string imagePath, Bitmap bmp)
        {
            var titleLabel = new TextBlock { Text = "Print Preview", FontSize = 15, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            var hintLabel  = new TextBlock { Text = "Ctrl+P = Print   |   Esc = Close", FontSize = 11, Opacity = 0.7, VerticalAlignment = VerticalAlignment.Center };
            // The title fills the star column and the hint sits right-aligned in the Auto column.
            var toolbarInner = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(12, 10, 12, 6),
            };
            toolbarInner.Children.Add(titleLabel);
            toolbarInner.Children.Add(hintLabel);
            // titleLabel stays in the default column 0.
            Grid.SetColumn(hintLabel, 1);

            // Uniform keeps the aspect ratio. The ScrollViewer lets the user scroll when the image
            // is larger than the window.
            var img = new Image { Source = bmp, Stretch = Stretch.Uniform };
            var scrollViewer = new ScrollViewer { Content = img, Margin = new Thickness(12, 0, 12, 0) };

            var printBtn = new Button { Content = "Print", Width = 110 };
            var closeBtn = new Button { Content = "Close", Width = 110 };

            // The Print button and Ctrl+P both end in the same PrintFileCrossPlatform call with
            // the same path.
            printBtn.Click += (_, _) => PrintFileCrossPlatform(imagePath);

            // CenterOwner only applies when the caller shows the window with an owner.
            var win = new Window
            {
                Title  = "Print Preview",
                Width  = 1000,
                Height = 720,
                MinWidth  = 700,
                MinHeight = 500,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Icon   = CreateAppIcon(),
                Content = new Grid
                {
                    RowDefinitions = new RowDefinitions("Auto,*,Auto"),
                    Children = { toolbarInner, scrollViewer,
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            HorizontalAlignment = HorizontalAlignment.Right,
                            Spacing = 10,
                            Margin = new Thickness(12),
                            Children = { printBtn, closeBtn }
                        }
                    }
                }
            };

            // Rows are set after construction. Without these calls all three children would share
            // row 0 and overlap.
            Grid.SetRow(toolbarInner, 0);
            Grid.SetRow(scrollViewer, 1);
            // Index 2 is the button StackPanel, by its position in the Children initializer above.
            // Reordering that initializer changes which child this line moves.
            Grid.SetRow(((Grid)win.Content).Children[2], 2);

            // Wired here because the lambda needs the win instance.
            closeBtn.Click += (_, _) => win.Close();

            win.KeyDown += (_, e) =>
            {
                // Marking the key handled stops further routing. Ctrl+P checks the modifier with
                // HasFlag, so Ctrl+Shift+P also prints.
                if (e.Key == Key.Escape) { win.Close(); e.Handled = true; }
                else if (e.KeyModifiers.HasFlag(KeyModifiers.Control) && e.Key == Key.P)
                { PrintFileCrossPlatform(imagePath); e.Handled = true; }
            };

            // Runs after the window is gone, so the Image no longer renders the bitmap when it is
            // disposed.
            win.Closed += (_, _) => bmp.Dispose();
            return win;
        }

        /// <summary>
        /// Same owner-or-modeless pattern. Any exception from creating or showing the window is
        /// swallowed without a message.
        /// </summary>
        private async void TaskManager_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                var taskWindow = new TaskManagerWindow();
                var parentWindow = TopLevel.GetTopLevel(this) as Window;
                if (parentWindow != null)
                {
                    await taskWindow.ShowDialog(parentWindow);
                }
                else
                {
                    taskWindow.Show();
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Same owner-or-modeless pattern as the other handlers, without a try block.
        /// </summary>
        private async void About_Click(object? sender, RoutedEventArgs e)
        {
            var aboutWindow = new AboutWindow();
            var ownerWindow = TopLevel.GetTopLevel(this) as Window;

            if (ownerWindow != null)
                await aboutWindow.ShowDialog(ownerWindow);
            else
                aboutWindow.Show();
        }

        /// <summary>
        /// Same pattern as TaskManager_Click, including silently swallowing exceptions.
        /// </summary>
        private async void Welcome_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                var wWindow = new WelcomeWindow();
                var parentWindow = TopLevel.GetTopLevel(this) as Window;
                if (parentWindow != null) await wWindow.ShowDialog(parentWindow);
                else wWindow.Show();
            }
            catch (Exception) { }
        }

        // ── Menu-building helpers ─────────────────────────────────────────

        /// <summary>Top-level MenuItem with children.</summary>
        private static MenuItem Top(string header, params Control[] children)
        {
            var m = new MenuItem { Header = header };
            // Null children are skipped, so callers can pass a conditional item as null instead of
            // building the array by hand.
            foreach (var c in children) if (c != null) m.Items.Add(c);
            return m;
        }

        /// <summary>Plain leaf item, no icon, no gesture.</summary>
        private static MenuItem Item(string header, EventHandler<RoutedEventArgs> handler, string? tag = null)
        {
            // Tag is assigned only when one is given. Handlers that read Tag must allow for the
            // MenuItem default.
            var m = new MenuItem { Header = header };
            if (tag != null) m.Tag = tag;
            m.Click += handler;
            return m;
        }
        /// <summary>
        /// The check mark is a bold TextBlock in the Icon slot, not a ToggleType. It is fixed at
        /// creation, so showing a new state means replacing Icon or rebuilding the item.
        /// </summary>
        private static MenuItem ItemWithCheck(string header, EventHandler<RoutedEventArgs> onClick, string? tag = null, bool isChecked = false)
        {
            var m = new MenuItem { Header = header };
            m.Icon = isChecked ? new TextBlock { Text = "✓", FontWeight = FontWeight.Bold } : null;
            if (tag != null) m.Tag = tag;
            m.Click += onClick;
            return m;
        }
        /// <summary>
        /// The icon name is the last '/' segment without its extension. For example,
        /// "Assets/Icons/grid.svg" splits to "grid.svg" and becomes "grid". When checked, "✓ " is
        /// placed before a 16x16 SVG. This variant takes no tag.
        /// </summary>
        private static MenuItem ItemSvgWithCheck(string header, string svgPath, EventHandler<RoutedEventArgs> onClick, bool isChecked = false)
        {
            var iconName = System.IO.Path.GetFileNameWithoutExtension(
                svgPath.Split('/').Last());
            var m = new MenuItem { Header = header };
            m.Icon = isChecked
                ? (Control)new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Children =
                        {
                            new TextBlock { Text = "✓ ", FontWeight = FontWeight.Bold },
                            SvgIconProvider.CreateIcon(iconName, 16, 16),
                        }
                    }
                : SvgIconProvider.CreateIcon(iconName, 16, 16);
            m.Click += onClick;
            return m;
        }
        /// <summary>Leaf item with a PNG icon at 16x16.</summary>
        private static MenuItem Item(string header, string iconPath, KeyGesture? gesture, EventHandler<RoutedEventArgs> onClick, string? tag = null)
        {
            // iconPath must parse as an absolute URI for new Uri, and the asset is opened at build
            // time. A bad path therefore fails while the menu is being built, not on click.
            var m = new MenuItem
            {
                Header = header,
                Icon = new Image { Source = new Bitmap(AssetLoader.Open(new Uri(iconPath))), Width = 16, Height = 16 }
            };
            // A null gesture leaves InputGesture at its default, so no shortcut text is shown.
            if (gesture != null) m.InputGesture = gesture;
            if (tag != null) m.Tag = tag;
            m.Click += onClick;
            return m;
        }

        /// <summary>Simple leaf item with a PNG icon.</summary>
        private static MenuItem Item(string header, string iconPath, EventHandler<RoutedEventArgs> handler, string? tag = null)
        {
            // Same PNG loading as the overload above, without a gesture.
            var m = new MenuItem
            {
                Header = header,
                Icon = new Image { Source = new Bitmap(AssetLoader.Open(new Uri(iconPath))), Width = 16, Height = 16 }
            };
            if (tag != null) m.Tag = tag;
            m.Click += handler;
            return m;
        }

        /// <summary>Toggle item (checkbox) — no icon, no gesture.</summary>
        private static MenuItem ToggleItem(string header, EventHandler<RoutedEventArgs> onClick, string? tag = null)
        {
            // Every item from this factory starts checked, whatever the real state. Any actual
            // state has to be applied later, as UpdateViewMenuToggleStates does for the items in
            // _viewMenuItems.
            var m = new MenuItem { Header = header, ToggleType = Avalonia.Controls.MenuItemToggleType.CheckBox, IsChecked = true };
            if (tag != null) m.Tag = tag;
            m.Click += onClick;
            return m;
        }

        /// <summary>Toggle item with a PNG icon.</summary>
        private static MenuItem ToggleItem(string header, string iconPath, EventHandler<RoutedEventArgs> onClick, string? tag = null)
        {
            // Same as the plain ToggleItem, with a 16x16 PNG icon loaded at build time.
            var m = new MenuItem
            {
                Header = header, ToggleType = Avalonia.Controls.MenuItemToggleType.CheckBox, IsChecked = true,
                Icon = new Image { Source = new Bitmap(AssetLoader.Open(new Uri(iconPath))), Width = 16, Height = 16 }
            };
            if (tag != null) m.Tag = tag;
            m.Click += onClick;
            return m;
        }

        /// <summary>
        /// Checkbox toggle that starts checked, with an SVG icon named by the same last-segment
        /// rule.
        /// </summary>
        private static MenuItem ToggleItemSvg(string header, string svgPath, EventHandler<RoutedEventArgs> onClick, string? tag = null)
        {
            var iconName = System.IO.Path.GetFileNameWithoutExtension(
                svgPath.Split('/').Last());
            var m = new MenuItem
            {
                Header     = header,
                ToggleType = Avalonia.Controls.MenuItemToggleType.CheckBox,
                IsChecked  = true,
                Icon       = SvgIconProvider.CreateIcon(iconName, 16, 16)
            };
            if (tag != null) m.Tag = tag;
            m.Click += onClick;
            return m;
        }

        /// <summary>
        /// Like ItemSvgWithCheck but adds a Tag. It draws the SVG at 18x18 with a smaller, centred
        /// check mark and 2 units of spacing, so its icons are slightly larger than the 16x16 ones
        /// from the other factories.
        /// </summary>
        private static MenuItem ItemSvgWithCheckAndTag(string header, string svgPath, EventHandler<RoutedEventArgs> onClick, bool isChecked = false, string? tag = null)
        {
            var iconName = System.IO.Path.GetFileNameWithoutExtension(
                svgPath.Split('/').Last());
            var m = new MenuItem { Header = header };
            m.Icon = isChecked
                ? (Control)new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing     = 2,
                        Children =
                        {
                            new TextBlock { Text = "✓", FontSize = 11, FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center },
                            SvgIconProvider.CreateIcon(iconName, 18, 18),
                        }
                    }
                : SvgIconProvider.CreateIcon(iconName, 18, 18);
            if (tag != null) m.Tag = tag;
            m.Click += onClick;
            return m;
        }

        /// <summary>
        /// Leaf item with a 16x16 SVG icon and an optional Tag.
        /// </summary>
        private static MenuItem ItemSvg(string header, string svgPath, EventHandler<RoutedEventArgs> onClick, string? tag = null)
        {
            var iconName = System.IO.Path.GetFileNameWithoutExtension(
                svgPath.Split('/').Last());
            var m = new MenuItem { Header = header };
            m.Icon = SvgIconProvider.CreateIcon(iconName, 16, 16);
            if (tag != null) m.Tag = tag;
            m.Click += onClick;
            return m;
        }

        /// <summary>
        /// Unlike the PNG overload, the gesture here is required and always assigned.
        /// </summary>
        private static MenuItem ItemSvgWithGesture(string header, string svgPath, EventHandler<RoutedEventArgs> onClick, KeyGesture gesture, string? tag = null)
        {
            var iconName = System.IO.Path.GetFileNameWithoutExtension(
                svgPath.Split('/').Last());
            var m = new MenuItem { Header = header, InputGesture = gesture };
            m.Icon = SvgIconProvider.CreateIcon(iconName, 16, 16);
            if (tag != null) m.Tag = tag;
            m.Click += onClick;
            return m;
        }

        /// <summary>
        /// Starts checked like the other toggle factories and shows the given gesture.
        /// </summary>
        private static MenuItem ToggleItemSvgWithGesture(string header, string svgPath, EventHandler<RoutedEventArgs> onClick, KeyGesture gesture, string? tag = null)
        {
            var iconName = System.IO.Path.GetFileNameWithoutExtension(
                svgPath.Split('/').Last());
            var m = new MenuItem { Header = header, ToggleType = Avalonia.Controls.MenuItemToggleType.CheckBox, IsChecked = true, InputGesture = gesture };
            m.Icon = SvgIconProvider.CreateIcon(iconName, 16, 16);
            if (tag != null) m.Tag = tag;
            m.Click += onClick;
            return m;
        }

        /// <summary>
        /// Submenu header with an SVG icon. Null children are skipped as in Top.
        /// </summary>
        private static MenuItem TopSvg(string header, string svgPath, params Control[] children)
        {
            var iconName = System.IO.Path.GetFileNameWithoutExtension(
                svgPath.Split('/').Last());
            var m = new MenuItem { Header = header };
            m.Icon = SvgIconProvider.CreateIcon(iconName, 16, 16);
            foreach (var c in children) if (c != null) m.Items.Add(c);
            return m;
        }

        /// <summary>
        /// Built greyed out. onClick is attached only when given, so the handler becomes reachable
        /// if IsEnabled is set to true later.
        /// </summary>
        private static MenuItem DisabledSvg(string header, string svgPath, EventHandler<RoutedEventArgs>? onClick = null, string? tag = null)
        {
            var iconName = System.IO.Path.GetFileNameWithoutExtension(
                svgPath.Split('/').Last());
            var m = new MenuItem { Header = header, IsEnabled = false };
            m.Icon = SvgIconProvider.CreateIcon(iconName, 16, 16);
            if (tag != null) m.Tag = tag;
            if (onClick != null) m.Click += onClick;
            return m;
        }

        /// <summary>
        /// For each panel key in _viewMenuItems, sets the item's IsChecked to what the main view
        /// reports for IsToolVisible. It does nothing when FindMainViewInTree returns null. An
        /// exception part way through is swallowed, leaving earlier items updated and later ones
        /// unchanged.
        /// </summary>
        private void UpdateViewMenuToggleStates()
        {
            try
            {
                var mainView = FindMainViewInTree();
                if (mainView == null) return;

                foreach (var kv in _viewMenuItems)
                {
                    var panel   = kv.Key;
                    var menuItem = kv.Value;
                    var visible = mainView.IsToolVisible(panel);
                    menuItem.IsChecked = visible;
                }
            }
            catch (Exception)
            {
            }
        }

        // ── Convenience overloads for unique one-off items ───────────────

        /// <summary>Disabled (greyed) leaf item, no icon, optional toggle checkbox.</summary>
        private static MenuItem Disabled(string header, bool toggle = false)
        {
            // With toggle set, the item gets a checkbox toggle type, but IsChecked stays at its
            // default and is not set to true here.
            var m = new MenuItem { Header = header, IsEnabled = false };
            if (toggle) m.ToggleType = Avalonia.Controls.MenuItemToggleType.CheckBox;
            return m;
        }

        /// <summary>Disabled (greyed) leaf item with a PNG icon.</summary>
        private static MenuItem Disabled(string header, string iconPath, KeyGesture? gesture, EventHandler<RoutedEventArgs> onClick, string? tag = null)
        {
            // Disabled PNG-icon item. The icon is still loaded at build time, so a bad iconPath
            // fails here even though the item cannot be clicked.
            var m = new MenuItem
            {
                Header = header,
                Icon = new Image { Source = new Bitmap(AssetLoader.Open(new Uri(iconPath))), Width = 16, Height = 16 },
                IsEnabled = false
            };
            if (gesture != null) m.InputGesture = gesture;
            if (tag != null) m.Tag = tag;
            // The handler is attached even though the item starts disabled, so it runs once the
            // item is enabled.
            m.Click += onClick;
            return m;
        }

        /// <summary>Disabled (greyed) leaf item with no icon.</summary>
        private static MenuItem Disabled(string header, EventHandler<RoutedEventArgs> onClick, string? tag = null)
        {
            // Disabled item with no icon, keeping its handler and Tag for later enabling.
            var m = new MenuItem { Header = header, IsEnabled = false };
            if (tag != null) m.Tag = tag;
            m.Click += onClick;
            return m;
        }

        /// <summary>
        /// A new Separator on each call, because an Avalonia control can have only one parent and
        /// one instance cannot appear in two menus.
        /// </summary>
        private static Separator Sep() => new Separator();
    }
}
