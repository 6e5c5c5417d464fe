/*
 * Builds a confirmation dialog in code, shows it, and asks whether to switch the interface
 * language. Every text in it is translated into the target language, not the current one. The
 * single method builds a borderless window with a draggable title bar, a close button, a globe
 * icon, the message and two action buttons. It wires click, hover and key handlers that set a
 * captured result flag and close the window, then waits for the dialog against an owner window.
 * The flag is read only after that wait, so it holds whatever the closing handler set.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using System;
using System.Threading.Tasks;
using GARVARIA.Domain;
using GARVARIA.UI.Services;

namespace GARVARIA.UI.Views.ToolsMenu;

public partial class MainMenuView : UserControl
{
    /// <summary>
    /// Returns true only when the user confirms, either with the confirm button or with Enter.
    /// Cancel, Escape and the ✕ button all leave the initial false. newLanguageName is inserted
    /// into the translated message through string.Format.
    /// </summary>
    private async Task<bool> ShowConfirmationScreenChangedLanguageAsync(string targetLangCode, string newLanguageName)
    {
        var loc = LocalizationService.Instance;
        bool result = false;

        string title = loc.TranslateInLanguage(targetLangCode, "ChangeLanguageTitle");
        // The translated message is a composite format string. Its {0} receives newLanguageName, a
        // message without a placeholder simply omits the name, and a placeholder such as {1} makes
        // string.Format throw FormatException.
        string message = string.Format(loc.TranslateInLanguage(targetLangCode, "ChangeLanguageMessage"), newLanguageName);
        string yesText = loc.TranslateInLanguage(targetLangCode, "YesChangeLanguage");
        string noText = loc.TranslateInLanguage(targetLangCode, "Cancel");

        // Only these four codes match exactly, so "fa" gives RightToLeft while "ar-SA" or "fr"
        // give LeftToRight. The direction is set on the window, so every child control inherits
        // it.
        bool isRtl = targetLangCode == "ar" || targetLangCode == "he" || targetLangCode == "ur" || targetLangCode == "fa";
        FlowDirection flow = isRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

        var bgMain = new SolidColorBrush(Color.Parse("#FFFFFF"));
        var titleBg = new SolidColorBrush(Color.Parse("#F6F8FA"));
        var borderColor = new SolidColorBrush(Color.Parse("#D0D7DE"));
        var textColor = new SolidColorBrush(Color.Parse("#24292F"));
        var textSecond = new SolidColorBrush(Color.Parse("#57606A"));
        var closeText = new SolidColorBrush(Color.Parse("#57606A"));

        var cancelBg = new SolidColorBrush(Color.Parse("#FFFFFF"));
        var cancelBorder = new SolidColorBrush(Color.Parse("#D0D7DE"));
        var cancelText = new SolidColorBrush(Color.Parse("#24292F"));
        var cancelHoverBg = new SolidColorBrush(Color.Parse("#F3F4F6"));

        var confirmBg = new SolidColorBrush(Color.Parse("#0969DA"));
        var confirmHoverBg = new SolidColorBrush(Color.Parse("#0860CA"));
        var confirmText = Brushes.White;

        var iconBg = new SolidColorBrush(Color.Parse("#DDF4FF"));
        var iconFg = new SolidColorBrush(Color.Parse("#0969DA"));

        // Right-to-left languages take their font from the application's font assets, with
        // fallbacks. Other languages use a family list that the platform resolves.
        FontFamily fontFamily = isRtl
            ? new FontFamily(AvaresHelper.Avares("Assets/Fonts#Vazirmatn, Tahoma, Arial, sans-serif"))
            : new FontFamily("Manrope, Segoe UI, sans-serif");

        // With no system decorations and a transparent background, the rounded, shadowed root
        // border defines the visible shape. The width is fixed at 420 and the height follows the
        // content, so a longer wrapped message makes the window taller.
        var dialog = new Window
        {
            Title = title,
            Width = 420,
            SizeToContent = SizeToContent.Height,
            MinHeight = 160,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            SystemDecorations = SystemDecorations.None,
            Background = Brushes.Transparent,
            FlowDirection = flow,
            TransparencyLevelHint = [WindowTransparencyLevel.None]
        };

        // ClipToBounds keeps the title bar's square background from painting over the 12-pixel
        // rounded corners.
        var rootBorder = new Border
        {
            Background = bgMain,
            BorderBrush = borderColor,
            BorderThickness = new Avalonia.Thickness(1),
            CornerRadius = new Avalonia.CornerRadius(12),
            ClipToBounds = true,
            BoxShadow = new BoxShadows(new BoxShadow
            {
                Blur = 24,
                OffsetX = 0,
                OffsetY = 8,
                Color = Color.Parse("#28000000")
            })
        };

        // Row 0 holds the custom title bar and row 1 holds the body panel.
        var grid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto")
        };

        var titleBar = new Border
        {
            Background = titleBg,
            BorderBrush = borderColor,
            BorderThickness = new Avalonia.Thickness(0, 0, 0, 1),
            Padding = new Avalonia.Thickness(18, 0, 8, 0),
            Height = 42
        };

        var titleGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        };

        var titleTextBlock = new TextBlock
        {
            Text = title,
            Foreground = textColor,
            FontFamily = fontFamily,
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        };

        // This button closes without touching result, so dismissing through it counts as a
        // refusal.
        var closeButton = new Button
        {
            Content = "✕",
            Width = 28,
            Height = 28,
            Padding = new Avalonia.Thickness(0),
            Background = Brushes.Transparent,
            BorderThickness = new Avalonia.Thickness(0),
            Foreground = closeText,
            FontSize = 10,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
            CornerRadius = new Avalonia.CornerRadius(6),
            Margin = new Avalonia.Thickness(0, 0, 4, 0)
        };
        closeButton.Click += (s, e) => dialog.Close();
        closeButton.PointerEntered += (s, e) =>
        {
            // Both hover colours are parsed into new brushes on every pointer entry. Leaving the
            // button restores the transparent background and the shared close-text brush.
            closeButton.Background = new SolidColorBrush(Color.Parse("#FFECEC"));
            closeButton.Foreground = new SolidColorBrush(Color.Parse("#CF222E"));
        };
        closeButton.PointerExited += (s, e) =>
        {
            closeButton.Background = Brushes.Transparent;
            closeButton.Foreground = closeText;
        };

        Grid.SetColumn(titleTextBlock, 0);
        Grid.SetColumn(closeButton, 1);

        titleGrid.Children.Add(titleTextBlock);
        titleGrid.Children.Add(closeButton);

        titleBar.Child = titleGrid;

        // The window has no system title bar, so the custom bar performs the move. Only a
        // left-button press starts BeginMoveDrag, and any other button is ignored.
        titleBar.PointerPressed += (s, e) =>
        {
            if (e.GetCurrentPoint(titleBar).Properties.IsLeftButtonPressed)
                dialog.BeginMoveDrag(e);
        };

        // The three rows stack the icon, the message and the button row. The margins give 28
        // pixels on each side and 20 at the top, inside the 420-pixel width.
        var mainPanel = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
            Margin = new Avalonia.Thickness(28, 20, 28, 24)
        };

        var iconBorder = new Border
        {
            Width = 48,
            Height = 48,
            CornerRadius = new Avalonia.CornerRadius(24),
            Background = iconBg,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            Margin = new Avalonia.Thickness(0, 0, 0, 14),
            Child = new TextBlock
            {
                Text = "🌐",
                FontSize = 23,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            }
        };

        Grid.SetRow(iconBorder, 0);

        // Stretch combined with Wrap makes the message break lines at the panel's width instead of
        // widening the window. Centred alignment keeps the wrapped lines balanced under the icon.
        var messageTextBlock = new TextBlock
        {
            Text = message,
            Foreground = textSecond,
            FontFamily = fontFamily,
            FontSize = 12,
            FontWeight = FontWeight.Regular,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            TextAlignment = Avalonia.Media.TextAlignment.Center,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            Margin = new Avalonia.Thickness(0, 0, 0, 20)
        };

        Grid.SetRow(messageTextBlock, 1);

        // The two star columns share the remaining width equally, and the middle column is a fixed
        // 12-pixel gap. Cancel goes in column 0 and confirm in column 2.
        var buttonGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,12,*")
        };

        var cancelBtn = new Button
        {
            Content = noText,
            Height = 36,
            Background = cancelBg,
            Foreground = cancelText,
            BorderBrush = cancelBorder,
            BorderThickness = new Avalonia.Thickness(1),
            CornerRadius = new Avalonia.CornerRadius(8),
            FontFamily = fontFamily,
            FontSize = 12,
            FontWeight = FontWeight.Medium,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand)
        };

        // result is a local captured by this closure and by the other handlers. Setting it before
        // Close ensures the value is in place when the awaited dialog returns.
        cancelBtn.Click += (s, e) =>
        {
            result = false;
            dialog.Close();
        };

        // Hover only swaps between the two prepared brushes, so leaving the button always restores
        // the normal background.
        cancelBtn.PointerEntered += (s, e) => cancelBtn.Background = cancelHoverBg;
        cancelBtn.PointerExited += (s, e) => cancelBtn.Background = cancelBg;

        var confirmBtn = new Button
        {
            Content = yesText,
            Height = 36,
            Background = confirmBg,
            Foreground = confirmText,
            BorderThickness = new Avalonia.Thickness(0),
            CornerRadius = new Avalonia.CornerRadius(8),
            FontFamily = fontFamily,
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
            Effect = new Avalonia.Media.DropShadowEffect
            {
                BlurRadius = 6,
                OffsetX = 0,
                OffsetY = 2,
                Opacity = 0.25,
                Color = Color.Parse("#0969DA")
            }
        };

        // This is the only click path that sets result to true.
        confirmBtn.Click += (s, e) =>
        {
            result = true;
            dialog.Close();
        };

        confirmBtn.PointerEntered += (s, e) => confirmBtn.Background = confirmHoverBg;
        confirmBtn.PointerExited += (s, e) => confirmBtn.Background = confirmBg;

        Grid.SetColumn(cancelBtn, 0);
        Grid.SetColumn(confirmBtn, 2);

        buttonGrid.Children.Add(cancelBtn);
        buttonGrid.Children.Add(confirmBtn);

        Grid.SetRow(buttonGrid, 2);

        mainPanel.Children.Add(iconBorder);
        mainPanel.Children.Add(messageTextBlock);
        mainPanel.Children.Add(buttonGrid);

        Grid.SetRow(titleBar, 0);
        Grid.SetRow(mainPanel, 1);

        grid.Children.Add(titleBar);
        grid.Children.Add(mainPanel);

        rootBorder.Child = grid;

        dialog.Content = rootBorder;

        // Keys are handled at window level. Escape behaves like cancel, Enter behaves like
        // confirm, and every other key is ignored.
        dialog.KeyDown += (s, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Escape)
            {
                result = false;
                dialog.Close();
            }
            else if (e.Key == Avalonia.Input.Key.Enter)
            {
                result = true;
                dialog.Close();
            }
        };

        // The owner is the window hosting this view, or else the desktop lifetime's main window.
        // In those cases ShowDialog is modal and its task completes when the dialog closes. When
        // neither exists, Show returns at once, so the method returns false without waiting for
        // the user's choice.
        var parent = TopLevel.GetTopLevel(this) as Window;
        if (parent is not null)
            await dialog.ShowDialog(parent);
        else if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop && desktop.MainWindow != null)
            await dialog.ShowDialog(desktop.MainWindow);
        else
            dialog.Show();

        // This is false unless the confirm button or Enter set it before the window closed.
        return result;
    }
}
