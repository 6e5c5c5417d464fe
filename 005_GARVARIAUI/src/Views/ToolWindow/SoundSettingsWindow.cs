using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using GARVARIA.UI.Services;

namespace GARVARIA.UI.Views.ToolWindow
{
    /// <summary>
    /// The toolbar's Sound settings, built in code like CalculatorWindow: one switch that turns the
    /// program's sounds on or off (SoundService.IsEnabled, which keeps it across a restart).
    /// </summary>
    public class SoundSettingsWindow : Window
    {
        private const string ManropeFont = "Manrope";

        public SoundSettingsWindow()
        {
            Title = "Sound Settings";
            Width = 300;
            SizeToContent = SizeToContent.Height;
            CanResize = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            SystemDecorations = SystemDecorations.BorderOnly;
            ExtendClientAreaToDecorationsHint = true;
            ExtendClientAreaChromeHints = Avalonia.Platform.ExtendClientAreaChromeHints.NoChrome;

            var grid = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto") };
            grid.Children.Add(BuildHeader());

            var enabled = new CheckBox
            {
                Content = "Play sounds (trades, alerts, errors)",
                IsChecked = SoundService.Instance.IsEnabled,
                Margin = new Thickness(16, 12, 16, 16)
            };
            enabled.IsCheckedChanged += (_, _) => SoundService.Instance.IsEnabled = enabled.IsChecked == true;
            Grid.SetRow(enabled, 1);
            grid.Children.Add(enabled);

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
                Text = "Sound Settings",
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

        private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string resourceKey)
        {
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
