/*
 * Builds and shows a themed window that presents the credentials of a newly registered account,
 * all in code with no markup. `Create` reads the theme once and builds every control. Local
 * functions inside it share the window, the toast layer, the card grid and one `showSecrets` flag.
 * Each info card stores a refresh action in its `Tag`, and `RefreshCards` runs those actions, so
 * the eye button masks or reveals both secret cards at once. Copy, save and keyboard paths all
 * reuse `BuildCredentialBlock` and report their outcome through `ShowToast`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;

using GARVARIA.Domain;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI.Helpers;

namespace GARVARIA.UI.MessageWindow;

public static class UltraRegistrationSuccessWindow
{
    // Ultra animated / glassy UI (no XAML needed; built in C#).
    [Obsolete]
    public static async Task ShowAsync(RegistrationSuccessData data, Window? owner = null)
    {
        // The window is fully built before either show path runs. With an owner, the task
        // completes only when the modal dialog closes. Without one, this method returns as soon as
        // `ShowPinnedToMain` returns and does not wait for the window to close.
        var win = Create(data, owner);
        if (owner is not null)
            await win.ShowDialog(owner);
        else
            WindowPinningHelper.ShowPinnedToMain(win);
    }

    [Obsolete]
    public static Window Create(RegistrationSuccessData data, Window? owner = null)
    {
        // THEME
        var ts = ThemeService.Instance;
        // The theme is sampled once, so every brush below is fixed for this window's lifetime.
        // Switching themes while it is open does not restyle it.
        bool isDark = ts.IsDarkMode;
        
        // Theme colors
        var bgA = Color.Parse(isDark ? "#060814" : "#FAFAFA");
        var bgB = Color.Parse(isDark ? "#0B1222" : "#F0F0F0");
        var cGlass = Color.Parse(isDark ? "#0F172A" : "#FFFFFF");
        var cGlass2 = Color.Parse(isDark ? "#0B1324" : "#F5F5F5");
        var cStroke = Color.Parse(isDark ? "#263247" : "#E0E0E0");
        var cText = Color.Parse(isDark ? "#EAF2FF" : "#2D2D2D");
        var cMuted = Color.Parse(isDark ? "#A9B8D6" : "#6C757D");
        var cGood = Color.Parse("#22C55E");
        var cBlue = Color.Parse(isDark ? "#3B82F6" : "#185EE0");
        var cWarn = Color.Parse("#F59E0B");
        var cRed = Color.Parse("#EF4444");
        var cAccent = Color.Parse(isDark ? "#7C3AED" : "#9C27B0");

        // This one flag is shared by all cards. `RefreshCards` and each card's `Tag` action read
        // it, and any eye button flips it.
        bool showSecrets = false;

        // Use grid for: body + toast overlay
        var overlay = new Grid
        {
            Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(bgA, 0.0),
                    new GradientStop(bgB, 1.0),
                }
            }
        };

        // Toast host
        var toastHost = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            IsHitTestVisible = false,
        };

        // The window is centred on its owner when it has one, and on the screen otherwise. Its
        // content is the overlay grid, which holds the frosted body and, drawn over it, the toast
        // host.
        var win = new Window
        {
            Title = $"Account Created - {data.UserName}",
            Width = 820,
            Height = 760,
            MinWidth = 720,
            MinHeight = 640,
            CanResize = true,
            Content = overlay,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner
        };

        // The window gets the same diagonal gradient as the overlay, so any area the overlay does
        // not cover still matches.
        win.Background = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop(bgA, 0.0),
                new GradientStop(bgB, 1.0),
            }
        };

        // Set blue logo as window icon
        try
        {
            // Any failure to load the bundled logo is swallowed and the platform's default icon
            // stays. A loaded logo is still replaced below when the owner has an icon.
            win.Icon = new WindowIcon(AssetLoader.Open(new Uri(AvaresHelper.Avares("Assets/brand-logo.png"))));
        }
        catch
        {
            // Silently ignore if logo not found, use default icon
        }

        // Match parent's icon if owner is provided
        if (owner is not null && owner.Icon is not null)
        {
            // The owner's icon takes priority over the bundled logo, so a dialog shows the same
            // icon as its parent.
            win.Icon = owner.Icon;
        }

        // Keyboard shortcuts inside the window
        win.KeyDown += async (_, e) =>
        {
            // Escape → Done
            if (e.Key == Key.Escape)
            {
                // Escape closes the window. Under `ShowAsync` with an owner, this completes the
                // awaited dialog.
                win.Close();
                e.Handled = true;
                return;
            }

            // Ctrl+Shift+C → copy ALL
            if (e.Key == Key.C && e.KeyModifiers == (KeyModifiers.Control | KeyModifiers.Shift))
            {
                // The modifier test is exact equality, so Ctrl+Shift+C matches but
                // Ctrl+Alt+Shift+C does not. When no clipboard is available, nothing is copied and
                // no toast appears, but the key is still marked handled.
                var clip = win.Clipboard;
                if (clip is not null)
                {
                    await clip.SetTextAsync(BuildCredentialBlock(data));
                    ShowToast("Copied ALL credentials", cGood);
                }
                e.Handled = true;
            }
        };

        // ===== TOP STRIP =====
        IImage? logoBitmap = null;
        try
        {
            // The logo is opened a second time as a bitmap for the header tile. A failure leaves
            // `logoBitmap` null, and the tile then falls back to a check mark.
            logoBitmap = new Bitmap(AssetLoader.Open(new Uri(AvaresHelper.Avares("Assets/brand-logo.png"))));
        }
        catch
        {
            // Silently ignore
        }

        // Column 0 holds the logo tile. Column 1 is a fixed 16-pixel gap. Column 2 stretches and
        // holds the three text rows.
        var topBar = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,16,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
            RowSpacing = 6
        };

        // Logo tile: blue logo with glow, fallback to checkmark
        var logoTile = new Border
        {
            Width = 62,
            Height = 62,
            CornerRadius = new CornerRadius(18),
            Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.FromArgb(40, cBlue.R, cBlue.G, cBlue.B), 0.0),
                    new GradientStop(Color.FromArgb(40, cAccent.R, cAccent.G, cAccent.B), 1.0),
                }
            },
            BorderBrush = new SolidColorBrush(Color.FromArgb(160, cStroke.R, cStroke.G, cStroke.B)),
            BorderThickness = new Thickness(1),
            Effect = DropShadow(Colors.Black, 22, 0.35, 0, 10),
        };

        // If the bitmap loaded, the logo is drawn at 34x34 inside the 62x62 tile. Otherwise a
        // green check mark is shown.
        if (logoBitmap != null)
        {
            logoTile.Child = new Image
            {
                Source = logoBitmap,
                Width = 34,
                Height = 34,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
        }
        else
        {
            logoTile.Child = new TextBlock
            {
                Text = "✓",
                FontSize = 25,
                FontWeight = FontWeight.Bold,
                Foreground = new SolidColorBrush(cGood),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        var title = new TextBlock
        {
            Text = $"Welcome, {data.FirstName} 👋",
            Foreground = new SolidColorBrush(cText),
            FontSize = 23,
            FontWeight = FontWeight.Bold
        };

        var subtitle = new TextBlock
        {
            Text = "Account created successfully. Save these credentials — you'll need them to login.",
            Foreground = new SolidColorBrush(cMuted),
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap
        };

        // The chips wrap onto new lines when the window is narrowed, so long IDs or usernames do
        // not clip.
        var chips = new WrapPanel { Orientation = Orientation.Horizontal };
        chips.Children.Add(Badge($"ClientID: {data.ClientId}", cBlue, cText));
        chips.Children.Add(Badge($"AccountID: {data.AccountId}", cGood, cText));
        chips.Children.Add(Badge($"Username: {data.UserName}", cAccent, cText));

        Grid.SetColumn(logoTile, 0);
        // The tile spans all three rows, so it sits beside the title, subtitle and chips.
        Grid.SetRowSpan(logoTile, 3);

        Grid.SetColumn(title, 2);
        Grid.SetRow(title, 0);

        Grid.SetColumn(subtitle, 2);
        Grid.SetRow(subtitle, 1);

        Grid.SetColumn(chips, 2);
        Grid.SetRow(chips, 2);

        topBar.Children.Add(logoTile);
        topBar.Children.Add(title);
        topBar.Children.Add(subtitle);
        topBar.Children.Add(chips);

        // ===== CARDS =====
        var cardsPanel = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
            ColumnSpacing = 12,
            RowSpacing = 12
        };

        // Helper: add card quickly
        void Add(int r, int c, Control card)
        {
            // Each card is placed by row and column in a 4x2 grid. Every child added here must
            // come from `InfoCard` for `RefreshCards` to find its `Tag` action.
            Grid.SetRow(card, r);
            Grid.SetColumn(card, c);
            cardsPanel.Children.Add(card);
        }

        // Values are passed as getters rather than strings, so each refresh reads the current
        // fields of `data` again.
        Add(0, 0, InfoCard("First Name", () => data.FirstName, secret: false));
        Add(0, 1, InfoCard("Email", () => data.Email, secret: false));
        Add(1, 0, InfoCard("User Name", () => data.UserName, secret: false));
        Add(1, 1, InfoCard("Account ID", () => data.AccountId.ToString(), secret: false));
        // Only these two cards are secret. They start masked and are the only cards whose eye
        // button is visible.
        Add(2, 0, InfoCard("Password", () => data.Password, secret: true));
        Add(2, 1, InfoCard("Investor Password", () => data.InvestorPassword, secret: true));
        Add(3, 0, InfoCard("Client ID", () => data.ClientId.ToString(), secret: false));
        // This card shows a fixed hint instead of a value. Its `copyValue` makes both its copy
        // button and Ctrl+C copy the whole credential block.
        Add(3, 1, InfoCard("Copy All", () => "Click copy →", secret: false, copyValue: () => BuildCredentialBlock(data)));

        // Refresh secrets visibility (masked/unmasked)
        void RefreshCards()
        {
            // Any child whose `Tag` is not an `Action` is skipped. The `Tag` is the only link
            // between a card and this refresh.
            foreach (var child in cardsPanel.Children)
            {
                if (child is not Control c) continue;
                // Running the action recomputes the card's text from the current `showSecrets`.
                // Non-secret cards simply re-read their value.
                if (c.Tag is Action act) act();
            }
        }

        // InfoCard: supports secret masking/toggle, plus copy-one
        Control InfoCard(string label, Func<string> getValue, bool secret, Func<string>? copyValue = null)
        {
            // Each card is a label row above a value row. The value row holds the value text, a
            // copy button, an 8-pixel gap and an eye button.
            var labelTb = new TextBlock
            {
                Text = label.ToUpperInvariant(),
                Foreground = new SolidColorBrush(cMuted),
                FontSize = 10,
                FontWeight = FontWeight.SemiBold,
                LetterSpacing = 1
            };

            // The monospace font list is tried in order. Long values are cut with an ellipsis
            // rather than wrapped.
            var valueTb = new TextBlock
            {
                FontFamily = new FontFamily("Consolas, Cascadia Mono, Menlo"),
                Text = secret ? Mask(getValue()) : getValue(),
                Foreground = new SolidColorBrush(cText),
                FontSize = 14,
                FontWeight = FontWeight.SemiBold,
                TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis
            };

            var btnCopy = MiniIconButton("⧉", "Copy", cBlue);

            btnCopy.Click += async (_, __) =>
            {
                // The copy always uses the real value, never the masked text, so a hidden password
                // can still be copied without revealing it.
                var target = copyValue ?? getValue;
                // The clipboard comes from the owner when one is given. Otherwise it comes from
                // whatever top level hosts this button, which is this window.
                var ownerWindow = owner ?? (Window?)TopLevel.GetTopLevel(btnCopy);
                var cb = ownerWindow?.Clipboard;
                if (cb is not null)
                {
                    await cb.SetTextAsync(target());
                    ShowToast($"{label} copied", cGood);
                }
            };

            var btnEye = MiniIconButton("👁", "Show / Hide", cWarn);
            // The eye button exists on every card so the layout is the same, but it is visible
            // only on secret cards.
            btnEye.IsVisible = secret;
            
            // Toggle password visibility
            btnEye.Click += (_, __) =>
            {
                // Flipping the shared flag and refreshing updates both secret cards together, so
                // one click reveals or hides them both.
                showSecrets = !showSecrets;
                RefreshCards();
                ShowToast(showSecrets ? "Secrets revealed" : "Secrets hidden", showSecrets ? cWarn : cBlue);
            };

            // The card border is a glass gradient with a 140-alpha stroke. Hovering swaps that
            // stroke for a stronger blue, and leaving restores the same 140-alpha stroke.
            var container = new Border
            {
                Background = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                    GradientStops =
                    {
                        new GradientStop(cGlass, 0.0),
                        new GradientStop(cGlass2, 1.0),
                    }
                },
                BorderBrush = new SolidColorBrush(Color.FromArgb(140, cStroke.R, cStroke.G, cStroke.B)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(18),
                Padding = new Thickness(14),
                Effect = DropShadow(Colors.Black, 18, 0.30, 0, 10),
            };

            // Hover effect for card interaction
            container.PointerEntered += (_, __) =>
            {
                container.BorderBrush = new SolidColorBrush(Color.FromArgb(210, cBlue.R, cBlue.G, cBlue.B));
            };

            container.PointerExited += (_, __) =>
            {
                container.BorderBrush = new SolidColorBrush(Color.FromArgb(140, cStroke.R, cStroke.G, cStroke.B));
            };

            // Keyboard shortcut for copy (Ctrl+C)
            container.KeyDown += async (_, e) =>
            {
                // This needs exactly Ctrl with no other modifiers. It only fires when the card has
                // focus, which is why the container is made focusable below. Marking it handled
                // stops the press from bubbling further.
                if (e.Key == Key.C && e.KeyModifiers == KeyModifiers.Control)
                {
                    var cb = win.Clipboard;
                    if (cb is not null)
                    {
                        await cb.SetTextAsync((copyValue ?? getValue)());
                        ShowToast($"{label} copied", cGood);
                    }
                    e.Handled = true;
                }
            };

            // Without focusability the container never receives `KeyDown`, and the per-card Ctrl+C
            // would never run.
            container.Focusable = true;

            var inner = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,8,Auto"),
                RowDefinitions = new RowDefinitions("Auto,Auto"),
                RowSpacing = 8
            };

            Grid.SetRow(labelTb, 0);
            // The label spans all four columns. The value takes the star column, so the buttons
            // stay pinned to the right edge.
            Grid.SetColumnSpan(labelTb, 4);

            Grid.SetRow(valueTb, 1);
            Grid.SetColumn(valueTb, 0);

            Grid.SetRow(btnCopy, 1);
            Grid.SetColumn(btnCopy, 1);

            Grid.SetRow(btnEye, 1);
            Grid.SetColumn(btnEye, 3);

            inner.Children.Add(labelTb);
            inner.Children.Add(valueTb);
            inner.Children.Add(btnCopy);
            inner.Children.Add(btnEye);

            container.Child = inner;
            // The refresh action lives in `Tag` so `RefreshCards` can update the text without
            // keeping a list of cards. It closes over this card's `valueTb`, `secret` and
            // `getValue`.
            container.Tag = new Action(() =>
            {
                // A secret card shows its value only while `showSecrets` is true and shows the
                // mask otherwise. A non-secret card always shows its value.
                valueTb.Text = secret ? (showSecrets ? getValue() : Mask(getValue())) : getValue();
            });

            return container;
        }

        // ===== WARNING STRIP =====
        var warning = new Border
        {
            Background = TintedBrush(cWarn, alpha: 30),
            BorderBrush = new SolidColorBrush(Color.FromArgb(140, cWarn.R, cWarn.G, cWarn.B)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(12, 10),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                Children =
                {
                    new TextBlock { Text = "⚠", FontSize = 15, Foreground = new SolidColorBrush(cWarn) },
                    new TextBlock
                    {
                        Text = "Do NOT share Password / InvestorPassword with anyone. Store it securely.",
                        Foreground = new SolidColorBrush(cText),
                        FontSize = 11,
                        TextWrapping = TextWrapping.Wrap
                    }
                }
            }
        };

        // ===== FOOTER BUTTONS =====
        var btnSave = FooterButton("Save .txt", cWarn, filled: false);
        // Any exception from the dialog or from writing the file is caught and shown as a red
        // "Save failed" toast, so the click handler never throws.
        btnSave.Click += async (_, __) =>
        {
            try
            {
                // The suggested file name includes the account ID. For example, account 12345
                // suggests `Account_12345.txt`.
                var dlg = new SaveFileDialog
                {
                    Title = "Save Credentials",
                    InitialFileName = $"Account_{data.AccountId}.txt",
                    Filters = new List<FileDialogFilter>
                    {
                        new() { Name = "Text", Extensions = new List<string> { "txt" } }
                    }
                };

                // The dialog is parented to the owner when one is given, otherwise to this window.
                string? path = owner is not null
                    ? await dlg.ShowAsync(owner)
                    : await dlg.ShowAsync(win);

                // A null or blank path means the dialog was cancelled. The method returns without
                // writing and without a toast.
                if (string.IsNullOrWhiteSpace(path)) return;

                // The same block used for copying is written as UTF-8. An existing file at that
                // path is overwritten.
                await System.IO.File.WriteAllTextAsync(path, BuildCredentialBlock(data), Encoding.UTF8);
                ShowToast("Saved successfully", cGood);
            }
            catch
            {
                ShowToast("Save failed", cRed);
            }
        };

        // This does the same as Ctrl+Shift+C, but through a visible button.
        var btnCopyAll = FooterButton("Copy All", cBlue, filled: true);
        btnCopyAll.Click += async (_, __) =>
        {
            var cb = win.Clipboard;
            if (cb is not null)
            {
                await cb.SetTextAsync(BuildCredentialBlock(data));
                ShowToast("Copied ALL credentials", cGood);
            }
        };

        // Closing here ends a dialog awaited by `ShowAsync`, just like Escape does.
        var btnDone = FooterButton("Done", cGood, filled: true);
        btnDone.Click += (_, __) =>
        {
            win.Close();
        };

        // The footer is right-aligned in the order Save, Copy All, Done.
        var footer = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children = { btnSave, btnCopyAll, btnDone }
        };

        // ===== MAIN BODY (Dashboard style) =====
        var topStripe = new Border
        {
            Height = 6,
            CornerRadius = new CornerRadius(18, 18, 0, 0),
            Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(cBlue, 0.0),
                    new GradientStop(cAccent, 0.55),
                    new GradientStop(cGood, 1.0),
                }
            }
        };

        // Top to bottom the body shows the header, the warning, a divider, the card grid, a second
        // divider and the footer, with 14 pixels between each.
        var body = new StackPanel
        {
            Spacing = 14,
            Children =
            {
                topBar,
                warning,
                new Border { Height = 1, Background = new SolidColorBrush(Color.FromArgb(120, cStroke.R, cStroke.G, cStroke.B)) },
                cardsPanel,
                new Border { Height = 1, Background = new SolidColorBrush(Color.FromArgb(120, cStroke.R, cStroke.G, cStroke.B)) },
                footer
            }
        };

        // Frost box
        var frost = new Border
        {
            CornerRadius = new CornerRadius(22),
            Background = new SolidColorBrush(Color.FromArgb(205, cGlass.R, cGlass.G, cGlass.B)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(160, cStroke.R, cStroke.G, cStroke.B)),
            BorderThickness = new Thickness(1),
            Effect = DropShadow(Colors.Black, 30, 0.40, 0, 14),
            Child = new StackPanel
            {
                Spacing = 0,
                Children =
                {
                    topStripe,
                    new Border { Padding = new Thickness(18), Child = body }
                }
            }
        };

        // Both children sit in the same grid cell. The toast host is added last so it draws over
        // the frosted body, and it is not hit-testable, so clicks pass through to the cards.
        overlay.Children.Add(new Border { Padding = new Thickness(18), Child = frost });
        overlay.Children.Add(toastHost);

        // Initial helpers
        RefreshCards();

        // Greeting toast (game-ish feel)
        Dispatcher.UIThread.Post(() => ShowToast("Account created successfully ✅", cGood));

        // The local functions below can be declared after the return because C# local functions
        // are in scope for the whole method body.
        return win;

        // ===== Local helper functions =====
        string Mask(string s) => string.IsNullOrEmpty(s) ? "" : new string('•', Math.Min(14, s.Length));

        // This builds the full credential text, with one `Key: value` line per field between
        // header and footer lines. The Save button, both Copy All paths and the Copy All card all
        // use it, so a change here changes every output.
        string BuildCredentialBlock(RegistrationSuccessData d)
        {
            var sb = new StringBuilder();
            sb.AppendLine("=== VelraDex Account Credentials ===");
            sb.AppendLine($"ClientID: {d.ClientId}");
            sb.AppendLine($"AccountID: {d.AccountId}");
            sb.AppendLine($"FirstName: {d.FirstName}");
            sb.AppendLine($"UserName: {d.UserName}");
            sb.AppendLine($"Email: {d.Email}");
            sb.AppendLine($"Password: {d.Password}");
            sb.AppendLine($"InvestorPassword: {d.InvestorPassword}");
            sb.AppendLine("===================================");
            return sb.ToString();
        }

        // The colour keeps its RGB and takes a new alpha. The warning strip passes 30 for a faint
        // amber tint.
        IBrush TintedBrush(Color c, byte alpha = 50)
            => new SolidColorBrush(Color.FromArgb(alpha, c.R, c.G, c.B));

        // The opacity is scaled to an alpha byte and truncated. For example, 0.35 gives 255 × 0.35
        // = 89.25, cast to 89.
        DropShadowEffect DropShadow(Color c, double blur, double opacity, double ox, double oy)
            => new()
            {
                Color = Color.FromArgb((byte)(255 * opacity), c.R, c.G, c.B),
                BlurRadius = blur,
                OffsetX = ox,
                OffsetY = oy
            };

        // Component helpers
        async void ShowToast(string message, Color accent)
        {
            // Clear previous toasts before showing new one
            toastHost.Children.Clear();
            
            // A new toast starts fully transparent and is faded in after being added. Any earlier
            // toast was removed just before, so at most one is shown at a time.
            var toast = new Border
            {
                Opacity = 0,
                Background = new SolidColorBrush(isDark ? Color.FromArgb(220, 15, 23, 42) : Color.FromArgb(220, 255, 255, 255)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(210, accent.R, accent.G, accent.B)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(14, 10),
                Margin = new Thickness(0, 16, 16, 0),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Effect = DropShadow(Colors.Black, 18, 0.35, 0, 8),
                Child = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 10,
                    Children =
                    {
                        new Border
                        {
                            // A small accent-coloured dot marks the toast type, such as green for
                            // success, red for failure and amber for revealed secrets.
                            Width = 10,
                            Height = 10,
                            CornerRadius = new CornerRadius(5),
                            Background = new SolidColorBrush(accent),
                            VerticalAlignment = VerticalAlignment.Center
                        },
                        new TextBlock
                        {
                            Text = message,
                            Foreground = new SolidColorBrush(cText),
                            FontSize = 11,
                            FontWeight = FontWeight.SemiBold
                        }
                    }
                }
            };

            // The host is top-right aligned through the toast's own alignment and margin, 16
            // pixels from the top and right edges.
            toastHost.Children.Add(toast);

            // The fade-in takes 160 ms. The hide timer only starts after it finishes, because of
            // the await.
            await FadeTo(toast, 0, 1, 160, CancellationToken.None);

            // Single timer to fade the toast out
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1400) };
            // The timer stops on its first tick, so it fires once. It then fades the toast out
            // over 220 ms and clears the host.
            timer.Tick += async (_, __) =>
            {
                timer.Stop();
                await FadeTo(toast, 1, 0, 220, CancellationToken.None);
                toastHost.Children.Clear();
            };
            timer.Start();
        }

        async Task FadeTo(Control c, double from, double to, int ms, CancellationToken ct)
        {
            // The opacity is set to the start value before the animation runs, so the control does
            // not show its old opacity for a frame first.
            c.Opacity = from;
            
            // There are two keyframes, at the start and at the end. Opacity goes from `from` to
            // `to` over `ms` milliseconds.
            var anim = new Animation
            {
                Duration = TimeSpan.FromMilliseconds(ms),
                Children =
                {
                    new KeyFrame { Cue = new Cue(0), Setters = { new Setter(Visual.OpacityProperty, from) } },
                    new KeyFrame { Cue = new Cue(1), Setters = { new Setter(Visual.OpacityProperty, to) } }
                }
            };
            
            // The await finishes when the animation finishes or when the token is cancelled. Every
            // caller here passes `CancellationToken.None`.
            await anim.RunAsync(c, ct);
        }

        Border Badge(string text, Color bg, Color fg)
        {
            // The fill uses alpha 55 and the border alpha 140 of the same colour. A corner radius
            // of 999 rounds the ends fully into a pill whatever its size.
            var b = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(55, bg.R, bg.G, bg.B)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(140, bg.R, bg.G, bg.B)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(999),
                Padding = new Thickness(10, 5),
                Child = new TextBlock
                {
                    Text = text,
                    Foreground = new SolidColorBrush(fg),
                    FontSize = 11,
                    FontWeight = FontWeight.SemiBold
                }
            };
            return b;
        }

        Button FooterButton(string text, Color accent, bool filled)
        {
            var btn = new Button
            {
                Content = text,
                Padding = new Thickness(14, 9),
                CornerRadius = new CornerRadius(999),
                FontWeight = FontWeight.SemiBold,
                FontSize = 12,
                Cursor = new Cursor(StandardCursorType.Hand),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center
            };

            // A filled button uses a vertical gradient that darkens each channel by 25 toward the
            // bottom. For example, green (34,197,94) ends at (9,172,69).
            if (filled)
            {
                // `Math.Max` clamps each channel at 0 before the byte cast. A channel of 10
                // becomes 0 rather than wrapping around to 241.
                btn.Background = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                    GradientStops =
                    {
                        new GradientStop(accent, 0.0),
                        new GradientStop(Color.FromArgb(255, (byte)Math.Max(0, accent.R - 25), (byte)Math.Max(0, accent.G - 25), (byte)Math.Max(0, accent.B - 25)), 1.0)
                    }
                };
                // A filled button has white text, no border, and a soft shadow in its own accent
                // colour.
                btn.Foreground = Brushes.White;
                btn.BorderThickness = new Thickness(0);
                btn.Effect = DropShadow(accent, 18, 0.25, 0, 8);
            }
            else
            {
                // An outlined button is nearly transparent, with theme-coloured text and a stroke
                // border.
                btn.Background = new SolidColorBrush(Color.FromArgb(35, 255, 255, 255));
                btn.Foreground = new SolidColorBrush(cText);
                btn.BorderBrush = new SolidColorBrush(Color.FromArgb(140, cStroke.R, cStroke.G, cStroke.B));
                btn.BorderThickness = new Thickness(1);
            }

            // Simple hover effects
            btn.PointerEntered += (_, __) =>
            {
                // Hovering dims the button slightly, to 0.95 opacity. Leaving restores full
                // opacity.
                btn.Opacity = 0.95;
            };

            btn.PointerExited += (_, __) =>
            {
                btn.Opacity = 1.0;
            };

            return btn;
        }

        Button MiniIconButton(string icon, string tip, Color accent)
        {
            // Icon buttons have a fixed size of 34x32 and no padding, so every card lines up the
            // same way.
            var b = new Button
            {
                Content = icon,
                Width = 34,
                Height = 32,
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(0),
                Background = new SolidColorBrush(Color.FromArgb(25, 255, 255, 255)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(140, cStroke.R, cStroke.G, cStroke.B)),
                BorderThickness = new Thickness(1),
                Foreground = new SolidColorBrush(cText),
                Cursor = new Cursor(StandardCursorType.Hand)
            };

            // The tooltip text names the action, since the button shows only an icon glyph.
            ToolTip.SetTip(b, tip);

            // Simple hover effects
            b.PointerEntered += (_, __) =>
            {
                // Hovering gives the border the button's accent colour. Leaving restores the
                // shared stroke colour.
                b.BorderBrush = new SolidColorBrush(Color.FromArgb(220, accent.R, accent.G, accent.B));
            };

            b.PointerExited += (_, __) =>
            {
                b.BorderBrush = new SolidColorBrush(Color.FromArgb(140, cStroke.R, cStroke.G, cStroke.B));
            };

            return b;
        }
    }
}
