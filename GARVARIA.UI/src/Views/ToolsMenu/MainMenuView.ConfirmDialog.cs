/*
 * Builds and shows a borderless confirmation or notice dialog entirely in code and reports whether
 * the user confirmed. ShowConfirmAsync chooses text direction and font from the current UI
 * language, turns the caller's hex colours into brushes, and assembles a window from a rounded
 * card, a custom title bar, an icon circle, the message and either two buttons or one. Every close
 * path sets or leaves a captured bool before calling Close, and the method returns that bool once
 * the awaited ShowDialog finishes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Controls.ApplicationLifetimes;
using System.Threading.Tasks;
using GARVARIA.Domain;
using GARVARIA.UI.Services;
using Application = Avalonia.Application;
namespace GARVARIA.UI.Views.ToolsMenu;

public partial class MainMenuView : UserControl
{
    /// <summary>
    /// accentHex colours the main button, its hover state and its glow; iconBgHex and iconFgHex
    /// colour the icon circle. When confirm is true, noText labels the cancel button and yesText
    /// the confirm button. When confirm is false, only yesText is shown and noText is ignored. An
    /// unparseable hex string makes Color.Parse throw before any window is created.
    /// </summary>
    private async Task<bool> ShowConfirmAsync(string accentHex, string iconBgHex, string iconFgHex, string title, string iconGlyph, string message, bool confirm, string noText, string yesText)
    {
        // A null language falls back to "en", which takes the left-to-right branch below.
        var currentLang = LocalizationService.Instance.CurrentLanguage ?? "en";
        // Matching is exact, so only these four bare codes switch to right-to-left. A regional
        // form such as "ar-SA" stays left-to-right.
        var isRtl = currentLang == "ar" || currentLang == "he" || currentLang == "ur" || currentLang == "fa";
        var flowDir = isRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        // The right-to-left font comes from the app's bundled assets with system fallbacks after
        // it. Left-to-right text uses installed font names only.
        var fontFamily = isRtl ? new FontFamily(AvaresHelper.Avares("Assets/Fonts#Vazirmatn, Tahoma, Arial, sans-serif")) : new FontFamily("Manrope, Segoe UI, sans-serif");

        // GitHub design system colors
        var brushWhite = new SolidColorBrush(Avalonia.Media.Color.Parse("#FFFFFF"));
        var brushPanel = new SolidColorBrush(Avalonia.Media.Color.Parse("#F6F8FA"));
        var brushBorder = new SolidColorBrush(Avalonia.Media.Color.Parse("#D0D7DE"));
        var brushText = new SolidColorBrush(Avalonia.Media.Color.Parse("#24292F"));
        var brushTextMuted = new SolidColorBrush(Avalonia.Media.Color.Parse("#57606A"));
        var brushCloseFg = new SolidColorBrush(Avalonia.Media.Color.Parse("#57606A"));
        var cancelBg = new SolidColorBrush(Avalonia.Media.Color.Parse("#FFFFFF"));
        var cancelBorder = new SolidColorBrush(Avalonia.Media.Color.Parse("#D0D7DE"));
        var cancelFg = new SolidColorBrush(Avalonia.Media.Color.Parse("#24292F"));
        var cancelHoverBg = new SolidColorBrush(Avalonia.Media.Color.Parse("#F3F4F6"));
        var confirmBg = new SolidColorBrush(Avalonia.Media.Color.Parse(accentHex));
        // The hover colour is the accent passed through DarkenColor with 0.08, so every accent
        // gets a matching hover shade.
        var confirmHoverBg = new SolidColorBrush(DarkenColor(Avalonia.Media.Color.Parse(accentHex), 0.08));

        // Icon brushes
        var iconBgBrush = new SolidColorBrush(Avalonia.Media.Color.Parse(iconBgHex));
        var iconFgBrush = new SolidColorBrush(Avalonia.Media.Color.Parse(iconFgHex));

        // Starts false, so any close that does not set it reports "not confirmed".
        bool result = false;
        // These are declared before they are built so the event lambdas below can capture them.
        // The lambdas only run after the real objects have been assigned.
        Window dialog = null!;
        Border titleBar = null!;
        Button closeButton = null!;

        // With SystemDecorations.None there is no native frame, so this method has to draw its own
        // title bar and handle dragging. Width stays at 420 while height follows the content,
        // never below 160, so a longer message makes the window taller. The transparent background
        // lets the card's rounded corners and shadow show.
        dialog = new Window
        {
            Title = title,
            Width = 420,
            SizeToContent = SizeToContent.Height,
            MinHeight = 160,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            SystemDecorations = SystemDecorations.None,
            Background = Brushes.Transparent,
            FlowDirection = flowDir,
            TransparencyLevelHint = new[] { WindowTransparencyLevel.None },
        };

        // Main card container
        var card = new Border
        {
            Background = brushWhite,
            BorderBrush = brushBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            ClipToBounds = true,
            BoxShadow = new Avalonia.Media.BoxShadows(new Avalonia.Media.BoxShadow
            {
                Blur = 24,
                OffsetX = 0,
                OffsetY = 8,
                Color = Avalonia.Media.Color.Parse("#28000000"),
            }),
        };

        // Row 0 holds the title bar and row 1 holds the body. Both rows size to their content.
        var contentGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto") };

        // ── Custom title bar ──
        titleBar = new Border
        {
            Background = brushPanel,
            BorderBrush = brushBorder,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(18, 0, 8, 0),
            Height = 42,
        };

        // The star column gives the title all the spare width, and the Auto column fits the close
        // button at the far edge.
        var titleBarContent = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            VerticalAlignment = VerticalAlignment.Center,
        };

        var titleText = new TextBlock
        {
            Text = title,
            Foreground = brushText,
            FontFamily = fontFamily,
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };

        // Close button
        closeButton = new Button
        {
            Content = "✕",
            Width = 28,
            Height = 28,
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Foreground = brushCloseFg,
            FontSize = 10,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
            CornerRadius = new CornerRadius(6),
            Margin = new Thickness(0, 0, 4, 0),
        };
        // Closing from the title bar counts the same as cancelling.
        closeButton.Click += (s, e) => { result = false; dialog.Close(); };
        closeButton.PointerEntered += (s, e) => closeButton.Background = new SolidColorBrush(Avalonia.Media.Color.Parse("#F3F4F6"));
        closeButton.PointerExited += (s, e) => closeButton.Background = Brushes.Transparent;

        Grid.SetColumn(titleText, 0);
        Grid.SetColumn(closeButton, 1);
        titleBarContent.Children.Add(titleText);
        titleBarContent.Children.Add(closeButton);

        titleBar.Child = titleBarContent;
        // With no native title bar, pressing on this strip starts the platform's window move,
        // which lets the user drag the dialog.
        titleBar.PointerPressed += (s, e) => dialog.BeginMoveDrag(e);

        // ── Body ──
        var body = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
            Margin = new Thickness(28, 20, 28, 24),
        };

        // Icon circle
        var iconCircle = new Border
        {
            Width = 48,
            Height = 48,
            CornerRadius = new CornerRadius(24),
            Background = iconBgBrush,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 14),
            Child = new TextBlock
            {
                Text = iconGlyph,
                FontSize = 23,
                Foreground = iconFgBrush,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        Grid.SetRow(iconCircle, 0);

        // Message
        var messageText = new TextBlock
        {
            Text = message,
            Foreground = brushTextMuted,
            FontFamily = fontFamily,
            FontSize = 12,
            FontWeight = FontWeight.Normal,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 0, 0, 20),
        };
        Grid.SetRow(messageText, 1);

        // Buttons
        var buttonsGrid = new Grid();

        // With confirm true, the user gets a cancel/confirm pair. Otherwise a single
        // acknowledgement button is shown.
        if (confirm)
        {
            // Two equal star columns sit on either side of a fixed 12-pixel gap, so both buttons
            // get the same width. For example, a 362-pixel row gives each button 175 pixels.
            buttonsGrid.ColumnDefinitions = new ColumnDefinitions("*,12,*");

            var cancelBtn = new Button
            {
                Content = noText,
                Height = 36,
                Background = cancelBg,
                Foreground = cancelFg,
                BorderBrush = cancelBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                FontFamily = fontFamily,
                FontSize = 12,
                FontWeight = FontWeight.Medium,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
            };
            // Cancel stores false before closing, so the awaited call below returns false.
            cancelBtn.Click += (s, e) => { result = false; dialog.Close(); };
            cancelBtn.PointerEntered += (s, e) => cancelBtn.Background = cancelHoverBg;
            cancelBtn.PointerExited += (s, e) => cancelBtn.Background = cancelBg;

            var confirmBtn = new Button
            {
                Content = yesText,
                Height = 36,
                Background = confirmBg,
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(8),
                FontFamily = fontFamily,
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
                Effect = new Avalonia.Media.DropShadowEffect
                {
                    BlurRadius = 6,
                    OffsetX = 0,
                    OffsetY = 2,
                    Opacity = 0.25,
                    Color = Avalonia.Media.Color.Parse(accentHex),
                },
            };
            // Confirm is the only button that stores true.
            confirmBtn.Click += (s, e) => { result = true; dialog.Close(); };
            confirmBtn.PointerEntered += (s, e) => confirmBtn.Background = confirmHoverBg;
            confirmBtn.PointerExited += (s, e) => confirmBtn.Background = confirmBg;

            Grid.SetColumn(cancelBtn, 0);
            // Column 2 skips the spacer column at index 1.
            Grid.SetColumn(confirmBtn, 2);
            buttonsGrid.Children.Add(cancelBtn);
            buttonsGrid.Children.Add(confirmBtn);
        }
        else
        {
            // A single star column stretches the one button across the full body width.
            buttonsGrid.ColumnDefinitions = new ColumnDefinitions("*");

            var okBtn = new Button
            {
                Content = yesText,
                Height = 36,
                Background = confirmBg,
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(8),
                FontFamily = fontFamily,
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
                Effect = new Avalonia.Media.DropShadowEffect
                {
                    BlurRadius = 6,
                    OffsetX = 0,
                    OffsetY = 2,
                    Opacity = 0.25,
                    Color = Avalonia.Media.Color.Parse(accentHex),
                },
            };
            // This button closes without touching result, so clicking it makes the method return
            // false.
            okBtn.Click += (s, e) => dialog.Close();
            okBtn.PointerEntered += (s, e) => okBtn.Background = confirmHoverBg;
            okBtn.PointerExited += (s, e) => okBtn.Background = confirmBg;

            buttonsGrid.Children.Add(okBtn);
        }

        // The body rows run top to bottom: icon in row 0, message in row 1, buttons in row 2.
        Grid.SetRow(buttonsGrid, 2);

        body.Children.Add(iconCircle);
        body.Children.Add(messageText);
        body.Children.Add(buttonsGrid);

        Grid.SetRow(titleBar, 0);
        Grid.SetRow(body, 1);
        contentGrid.Children.Add(titleBar);
        contentGrid.Children.Add(body);

        card.Child = contentGrid;

        dialog.Content = card;

        // Keys are handled at window level, so they work whichever control has focus. Enter stores
        // true in both modes, including the single-button case. Escape stores false.
        dialog.KeyDown += (s, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Enter) { result = true; dialog.Close(); }
            else if (e.Key == Avalonia.Input.Key.Escape) { result = false; dialog.Close(); }
        };

        // The owner is the window that hosts this view. ShowDialog makes the dialog modal to it,
        // centres the dialog on it as CenterOwner asks, and the await resumes only after the
        // dialog closes.
        Window? ownerWindow = TopLevel.GetTopLevel(this) as Window;
        if (ownerWindow != null)
            await dialog.ShowDialog(ownerWindow);
        else
        {
            // When this view is not inside a window, the desktop main window becomes the owner
            // instead.
            if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop && desktop.MainWindow != null)
                await dialog.ShowDialog(desktop.MainWindow);
            else
                dialog.Show();
        }

        // By this point a click handler or key handler has already set the captured value, or it
        // has kept its initial false.
        return result;
    }
}
