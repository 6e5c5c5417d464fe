using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace GARVARIA.UI.Views.ToolWindow
{
    /// <summary>
    /// A tool window built in code in CalculatorWindow's look (ForexCalculatorWindow,
    /// SoundSettingsWindow): a borderless card under a header that shows the title, moves the
    /// window and closes it.
    /// </summary>
    public abstract class CalculatorStyleWindow : Window
    {
        protected const string ManropeFont = "Manrope";

        protected CalculatorStyleWindow(string title, double width)
        {
            Title = title;
            Width = width;
            // The caller fixes the width; the height follows the card's content.
            SizeToContent = SizeToContent.Height;
            CanResize = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // No system title bar or buttons are drawn, so the header from BuildHeader is the only
            // way to move or close the window.
            SystemDecorations = SystemDecorations.BorderOnly;
            ExtendClientAreaToDecorationsHint = true;
            ExtendClientAreaChromeHints = Avalonia.Platform.ExtendClientAreaChromeHints.NoChrome;
        }

        /// <summary>The window's content: the card, with the header above the parts given.</summary>
        protected void SetCard(params Control[] parts)
        {
            // One Auto row for the header plus one per part. For example, two parts give
            // "Auto,Auto,Auto".
            var grid = new Grid { RowDefinitions = new RowDefinitions(string.Join(",", Enumerable.Repeat("Auto", parts.Length + 1))) };
            grid.Children.Add(BuildHeader());
            for (var i = 0; i < parts.Length; i++)
            {
                // Parts start at row 1 because the header occupies row 0.
                Grid.SetRow(parts[i], i + 1);
                grid.Children.Add(parts[i]);
            }

            var card = new Border { CornerRadius = new CornerRadius(16), BorderThickness = new Thickness(1), Child = grid };
            BindResource(card, Border.BackgroundProperty, "CalculatorCardBgBrush");
            BindResource(card, Border.BorderBrushProperty, "CalculatorCardBorderBrush");
            Content = card;
        }

        private Control BuildHeader()
        {
            var header = new Border { CornerRadius = new CornerRadius(16, 16, 0, 0), Padding = new Thickness(16, 12, 16, 12) };
            header.PointerPressed += OnTitleBarPointerPressed;
            BindResource(header, Border.BackgroundProperty, "CalculatorHeaderBgBrush");

            var layout = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            var title = new TextBlock
            {
                Text = Title,
                FontFamily = new FontFamily(ManropeFont),
                FontSize = 11,
                FontWeight = FontWeight.Bold,
                VerticalAlignment = VerticalAlignment.Center
            };
            BindResource(title, TextBlock.ForegroundProperty, "ChartOptionsTitleTextBrush");
            layout.Children.Add(title);

            var closeButton = new Button { Content = "✕", FontSize = 11, Padding = new Thickness(6, 2) };
            Grid.SetColumn(closeButton, 1);
            closeButton.Click += (_, _) => Close();
            layout.Children.Add(closeButton);

            header.Child = layout;
            return header;
        }

        protected static void BindResource(AvaloniaObject target, AvaloniaProperty property, string resourceKey)
        {
            // A dynamic resource re-resolves when the theme's resources change, so colours follow
            // a theme switch without rebuilding the window.
            target.Bind(property, new DynamicResourceExtension(resourceKey));
        }

        private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // A press on the close button must not start a drag, so that its Click still fires.
            if (e.Source is Button || (e.Source as TextBlock)?.Parent is Button)
                return;
            BeginMoveDrag(e);
        }
    }
}
