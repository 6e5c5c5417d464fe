/*
 * Builds an error dialog entirely in code and optionally shows it. Create reads the dark-mode flag
 * once, derives a palette of local colors, and builds a borderless transparent window holding a
 * card. The card contains a header (badge, title, hint), a read-only message box, and Copy and OK
 * buttons. The local functions Glow and MakeButton capture that palette, so every part shares the
 * same colors. ShowAsync wraps Create and chooses a modal or modeless display depending on whether
 * an owner is given.
 */
using System;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using GARVARIA.Domain;
using GARVARIA.Infrastructure.Services;

namespace GARVARIA.UI.MessageWindow
{
    public static class UltraErrorWindow
    {
        /// <summary>
        /// With an owner, the returned task completes only when the dialog closes. Without one,
        /// Show returns at once, so the task completes as soon as the window opens.
        /// </summary>
        public static async System.Threading.Tasks.Task ShowAsync(string message, string? title = null, Window? owner = null)
        {
            var win = Create(message, title, owner);

            if (owner != null)
                await win.ShowDialog(owner);
            else
                win.Show();
        }

        /// <summary>
        /// Builds the window without showing it. Here owner only chooses between centering on the
        /// owner or on the screen.
        /// </summary>
        public static Window Create(string message, string? title = null, Window? owner = null)
        {
            // The theme is read once, and every brush below is built from these locals, so the
            // colors are fixed for the life of the window.
            bool isDark = ThemeService.Instance.IsDarkMode;
            var bgStart = isDark ? Color.Parse("#0F172A") : Color.Parse("#FFFFFF");
            var bgEnd = isDark ? Color.Parse("#0B1324") : Color.Parse("#F8F9FA");
            var stroke = isDark ? Color.Parse("#243044") : Color.Parse("#DEE2E6");
            var text = isDark ? Color.Parse("#EAF2FF") : Color.Parse("#212529");
            var muted = isDark ? Color.Parse("#A9B8D6") : Color.Parse("#6C757D");

            var danger = Color.Parse("#EF4444");
            var dangerDeep = Color.Parse("#B91C1C");

            // In dark mode the message uses the normal text color; in light mode it uses the
            // deeper danger red.
            var msgColor = isDark ? text : dangerDeep;
            var glowColor = isDark ? Color.FromArgb(220, 180, 220, 255) : Color.FromArgb(180, danger.R, danger.G, danger.B);

            var root = new Grid
            {
                Background = Brushes.Transparent
            };

            // Returns a new effect on each call so each control gets its own instance. Zero
            // offsets make it a halo around the text rather than a cast shadow.
            DropShadowEffect Glow(double radius = 12, double opacity = 0.95) => new()
            {
                BlurRadius = radius,
                Color = glowColor,
                OffsetX = 0,
                OffsetY = 0,
                Opacity = opacity
            };

            // The window title falls back to "Invalid input", while the header title further down
            // falls back to a different string. The transparency hints are listed in order of
            // preference.
            var win = new Window()
            {
                Title = title ?? "Invalid input",
                Width = 620,
                Height = 280,
                MinWidth = 560,
                MinHeight = 320,
                CanResize = true,

                Content = root,
                Background = Brushes.Transparent,
                TransparencyLevelHint = new[]
                {
                    WindowTransparencyLevel.AcrylicBlur,
                    WindowTransparencyLevel.Blur,
                    WindowTransparencyLevel.Transparent
                },

                SystemDecorations = SystemDecorations.BorderOnly,
                ExtendClientAreaToDecorationsHint = true,
                ExtendClientAreaChromeHints = ExtendClientAreaChromeHints.NoChrome,
                Icon = new WindowIcon(AssetLoader.Open(new Uri(AvaresHelper.Avares("Assets/brand-logo.png")))),

                WindowStartupLocation = owner != null
                    ? WindowStartupLocation.CenterOwner
                    : WindowStartupLocation.CenterScreen
            };

            // Marking the key as handled stops Escape from routing further once the window is
            // closing.
            win.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    win.Close();
                    e.Handled = true;
                }
            };

            // The badge uses the danger color at three strengths: a faint tint (alpha 35) as fill,
            // a stronger one (alpha 160) as border, and the full color for the glyph and shadow.
            var closeBadge = new Border
            {
                Width = 52,
                Height = 52,
                CornerRadius = new CornerRadius(16),
                Background = new SolidColorBrush(Color.FromArgb(35, danger.R, danger.G, danger.B)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(160, danger.R, danger.G, danger.B)),
                BorderThickness = new Thickness(1),
                Effect = new DropShadowEffect
                {
                    BlurRadius = 18,
                    Color = danger,
                    OffsetX = 0,
                    OffsetY = 0,
                    Opacity = 0.85
                },
                Child = new TextBlock
                {
                    Text = "✖",
                    FontSize = 25,
                    FontWeight = FontWeight.Bold,
                    Foreground = new SolidColorBrush(danger),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };

            var titleText = new TextBlock
            {
                Text = title ?? "We couldn't continue",
                Foreground = new SolidColorBrush(text),
                FontSize = 19,
                FontWeight = FontWeight.Bold,
                Effect = Glow(14, 1.0)
            };

            var hintText = new TextBlock
            {
                Text = "Please fix the highlighted issue and try again.",
                Foreground = new SolidColorBrush(muted),
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                Effect = Glow(8, 0.6)
            };

            // Columns are Auto for the badge, a fixed 14-pixel gap, and star for the text. The
            // badge spans both rows so the title and hint stack beside it.
            var header = new Grid
            {
                ColumnDefinitions = new("Auto,14,*"),
                RowDefinitions = new("Auto,Auto"),
                RowSpacing = 4
            };

            Grid.SetRowSpan(closeBadge, 2);
            Grid.SetColumn(closeBadge, 0);

            Grid.SetColumn(titleText, 2);
            Grid.SetRow(titleText, 0);

            Grid.SetColumn(hintText, 2);
            Grid.SetRow(hintText, 1);

            header.Children.Add(closeBadge);
            header.Children.Add(titleText);
            header.Children.Add(hintText);

            // The background is a diagonal gradient between the two theme backgrounds at alpha 51
            // (about 20% opacity), so the blurred window shows through.
            var messageCard = new Border
            {
                CornerRadius = new CornerRadius(14),
                BorderBrush = new SolidColorBrush(Color.FromArgb(110, stroke.R, stroke.G, stroke.B)),
                BorderThickness = new Thickness(1),
                Background = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                    GradientStops =
                    {
                        new GradientStop(Color.FromArgb(51, bgStart.R, bgStart.G, bgStart.B), 0),
                        new GradientStop(Color.FromArgb(51, bgEnd.R, bgEnd.G, bgEnd.B), 1),
                    }
                },
                Padding = new Thickness(12),
                Child = new TextBox
                {
                    Text = message,
                    IsReadOnly = true,
                    AcceptsReturn = true,
                    TextWrapping = TextWrapping.Wrap,
                    BorderThickness = new Thickness(0),
                    Background = Brushes.Transparent,
                    Foreground = new SolidColorBrush(msgColor),
                    FontSize = 12,
                    FontWeight = isDark ? FontWeight.Normal : FontWeight.SemiBold,
                    CaretBrush = new SolidColorBrush(msgColor),
                    SelectionBrush = new SolidColorBrush(Color.FromArgb(70, danger.R, danger.G, danger.B)),
                    Effect = Glow(10, 0.85)
                }
            };

            var btnCopy = MakeButton("Copy", danger, filled: false);
            btnCopy.Click += async (_, __) =>
            {
                try
                {
                    var cb = win.Clipboard;
                    // If the window has no clipboard, the click does nothing.
                    if (cb != null)
                    {
                        // The clipboard receives a "=== ERROR ===" line followed by the message,
                        // each ending in a newline.
                        var sb = new StringBuilder()
                            .AppendLine("=== ERROR ===")
                            .AppendLine(message)
                            .ToString();

                        await cb.SetTextAsync(sb);

                        if (btnCopy.Content is TextBlock copiedText)
                            copiedText.Text = "Copied ✓";

                        // A one-shot timer stops itself on its first tick, restoring the caption
                        // after 900 ms. Repeated clicks each start their own timer.
                        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(900) };
                        t.Tick += (_, _) =>
                        {
                            t.Stop();
                            if (btnCopy.Content is TextBlock copyText)
                                copyText.Text = "Copy";
                        };
                        t.Start();
                    }
                }
                catch { }
            };

            var btnOk = MakeButton("OK", dangerDeep, filled: true);
            // IsDefault makes Enter activate OK and close the window.
            btnOk.IsDefault = true;
            btnOk.Click += (_, __) => win.Close();

            var footer = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            footer.Children.Add(btnCopy);
            footer.Children.Add(btnOk);

            // Outer card at the same 20% background opacity, with a soft shadow shifted 6 pixels
            // down.
            var card = new Border
            {
                CornerRadius = new CornerRadius(20),
                BorderBrush = new SolidColorBrush(Color.FromArgb(110, stroke.R, stroke.G, stroke.B)),
                BorderThickness = new Thickness(1),
                Background = new SolidColorBrush(Color.FromArgb(51, bgStart.R, bgStart.G, bgStart.B)),
                Padding = new Thickness(18),
                Effect = new DropShadowEffect
                {
                    BlurRadius = 28,
                    Color = isDark ? Color.FromArgb(180, 0, 0, 0) : Color.FromArgb(120, 0, 0, 0),
                    OffsetX = 0,
                    OffsetY = 6,
                    Opacity = 0.9
                },
                Child = new StackPanel
                {
                    Spacing = 12,
                    Children =
                    {
                        header,
                        new Border
                        {
                            Height = 1,
                            Background = new SolidColorBrush(Color.FromArgb(100, stroke.R, stroke.G, stroke.B))
                        },
                        messageCard,
                        footer
                    }
                }
            };

            // The 18-pixel padding around the card leaves room for its drop shadow inside the
            // transparent window.
            root.Children.Add(new Border
            {
                Padding = new Thickness(18),
                Child = card
            });

            return win;

            // Returns a pill-shaped button (corner radius 999). "filled" chooses a gradient in the
            // accent color with white text; otherwise a faint white fill with the theme text
            // color.
            Button MakeButton(string caption, Color accent, bool filled)
            {
                var tb = new TextBlock
                {
                    Text = caption,
                    FontSize = 12,
                    FontWeight = FontWeight.SemiBold,
                    Effect = Glow(8, 0.75)
                };

                var btn = new Button
                {
                    Content = tb,
                    Padding = new Thickness(14, 9),
                    CornerRadius = new CornerRadius(999),
                    FontSize = 12,
                    FontWeight = FontWeight.SemiBold,
                    Cursor = new Cursor(StandardCursorType.Hand),
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    VerticalContentAlignment = VerticalAlignment.Center
                };

                if (filled)
                {
                    // The gradient runs top to bottom, from the accent to the accent darkened by
                    // 30 per channel. Math.Max keeps a low channel, such as 20, at 0 instead of
                    // letting the byte cast wrap it to 246.
                    btn.Background = new LinearGradientBrush
                    {
                        StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                        EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                        GradientStops =
                        {
                            new GradientStop(Color.FromArgb(51, accent.R, accent.G, accent.B), 0),
                            new GradientStop(Color.FromArgb(
                                51,
                                (byte)Math.Max(0, accent.R - 30),
                                (byte)Math.Max(0, accent.G - 30),
                                (byte)Math.Max(0, accent.B - 30)), 1),
                        }
                    };
                    btn.Foreground = Brushes.White;
                    // The caption TextBlock gets its own Foreground because a value set directly
                    // on it overrides the one inherited from the button.
                    tb.Foreground = Brushes.White;
                    btn.BorderBrush = new SolidColorBrush(Color.FromArgb(110, accent.R, accent.G, accent.B));
                    btn.BorderThickness = new Thickness(1);
                }
                else
                {
                    btn.Background = new SolidColorBrush(Color.FromArgb(51, 255, 255, 255));
                    btn.Foreground = new SolidColorBrush(text);
                    tb.Foreground = new SolidColorBrush(text);
                    btn.BorderBrush = new SolidColorBrush(Color.FromArgb(110, stroke.R, stroke.G, stroke.B));
                    btn.BorderThickness = new Thickness(1);
                }

                // Hover feedback is a slight opacity drop, which PointerExited restores.
                btn.PointerEntered += (_, __) => btn.Opacity = 0.95;
                btn.PointerExited += (_, __) => btn.Opacity = 1.0;

                return btn;
            }
        }
    }
}
