/*
 * Builds in code the trade panel's cells for stop loss, take profit, current price, alarm and
 * change percent. Stop loss and take profit both go through BuildPriceLevelCell and differ only in
 * the binding paths, tag, clear command and icon passed in. Each cell binds its content to
 * properties of the row's data context. Every cell sends pointer presses to the shared
 * OnCellDoubleClick handler with one routing setting. The two price-level cells also carry a clear
 * button that runs a command found on the enclosing UserControl's data context, passing the row
 * item.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GARVARIA.UI.MarkupExtensions;


namespace GARVARIA.UI.Views
{
    public partial class TradePanel : UserControl
    {
        /// <summary>
        /// Direct covers presses on the element itself, and Bubble covers presses that start on a
        /// child, such as the SVG icon inside the alarm cell; without Bubble, clicks on the icon
        /// would not reach the handler.
        /// </summary>
        private const RoutingStrategies CellPressRouting = RoutingStrategies.Direct | RoutingStrategies.Bubble;

        private Control BuildStopLossCellTemplate(IServiceProvider serviceProvider)
        {
            return BuildPriceLevelCell(serviceProvider, "StopLossCellBackground", "StopLossDisplay", "StopLoss",
                "ClearStopLossCommand", "HasStopLoss", "circle_xmark_red");
        }

        private Control BuildTakeProfitCellTemplate(IServiceProvider serviceProvider)
        {
            return BuildPriceLevelCell(serviceProvider, "TakeProfitCellBackground", "TakeProfitDisplay", "TakeProfit",
                "ClearTakeProfitCommand", "HasTakeProfit", "circle_xmark_green");
        }

        /// <summary>
        /// The string arguments are binding paths or names, so a typo does not fail at compile
        /// time; such a binding simply yields no value.
        /// </summary>
        private Control BuildPriceLevelCell(IServiceProvider serviceProvider, string backgroundPath, string displayPath,
            string tag, string clearCommandName, string visibilityPath, string clearIconName)
        {
            var grid = new Grid();
            // The background comes from the row, so each row can colour its own stop-loss or
            // take-profit cell.
            grid.Bind(Panel.BackgroundProperty, new Binding(backgroundPath));
            // The star column gives the text all the width left after the Auto column has taken
            // the clear button's 16 pixels plus its 4-pixel margins on each side.
            grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

            var text = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                Cursor = new Cursor(StandardCursorType.Hand),
                Tag = tag
            };
            Grid.SetColumn(text, 0);
            text.Bind(TextBlock.TextProperty, new Binding(displayPath));
            text.Classes.Add("TradePanelCell");
            text.AddHandler(InputElement.PointerPressedEvent, OnCellDoubleClick, CellPressRouting);
            grid.Children.Add(text);

            var clearButton = new Button
            {
                Width = 16,
                Height = 16,
                Padding = new Thickness(0),
                Margin = new Thickness(4, 0, 4, 0),
                Background = Brushes.Transparent,
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = new Cursor(StandardCursorType.Hand),
                Focusable = false
            };
            Grid.SetColumn(clearButton, 1);
            // The clear command is resolved on the nearest ancestor UserControl's DataContext
            // rather than on the row, so one command serves every row.
            clearButton.Bind(Button.CommandProperty, new Binding("DataContext." + clearCommandName)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
            });
            // "." passes the row's own data context, so the command knows which row to clear.
            clearButton.Bind(Button.CommandParameterProperty, new Binding("."));
            // The button is shown only when the row has a level set, for example HasStopLoss.
            clearButton.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));

            // The style sits in the button's own Styles, so it dims only this button to 70%
            // opacity while the pointer is over it.
            var hoverStyle = new Style(x => x.OfType<Button>().Class(":pointerover"));
            hoverStyle.Setters.Add(new Setter(Visual.OpacityProperty, 0.7));
            clearButton.Styles.Add(hoverStyle);

            clearButton.Content = new ContentControl
            {
                Content = new SvgIconExtension(clearIconName) { Size = 14 }.ProvideValue(serviceProvider),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            grid.Children.Add(clearButton);

            return grid;
        }

        private Control BuildCurrentPriceCellTemplate(IServiceProvider serviceProvider)
        {
            var text = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                Cursor = new Cursor(StandardCursorType.Hand),
                Tag = "CurrentPrice"
            };
            text.Bind(TextBlock.TextProperty, new Binding("CurrentPrice"));
            text.Classes.Add("TradePanelCell");
            text.AddHandler(InputElement.PointerPressedEvent, OnCellDoubleClick, CellPressRouting);
            return text;
        }

        private Control BuildAlarmCellTemplate(IServiceProvider serviceProvider)
        {
            var alarm = new ContentControl
            {
                Content = new SvgIconExtension("alert") { Size = 12 }.ProvideValue(serviceProvider),
                Margin = new Thickness(4, 0, 4, 0),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                Cursor = new Cursor(StandardCursorType.Hand),
                Tag = "Alarm"
            };
            // The bell icon is hidden unless the row's HasAlarm is true, and a hidden control
            // cannot take presses.
            alarm.Bind(Visual.IsVisibleProperty, new Binding("HasAlarm"));
            alarm.AddHandler(InputElement.PointerPressedEvent, OnCellDoubleClick, CellPressRouting);
            return alarm;
        }

        private Control BuildChangePercentCellTemplate(IServiceProvider serviceProvider)
        {
            // Unlike the other text cells, this one sets its font directly instead of using the
            // TradePanelCell class.
            var text = new TextBlock
            {
                FontFamily = new FontFamily("Segoe UI, Arial, sans-serif"),
                FontSize = 11,
                FontWeight = FontWeight.Normal,
                LetterSpacing = 0,
                Padding = new Thickness(4, 0, 4, 0),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                Cursor = new Cursor(StandardCursorType.Hand),
                Tag = "ChangePercent"
            };
            text.Bind(TextBlock.TextProperty, new Binding("ChangePercent"));
            // The foreground is bound to ChangePercentColor, so the row decides the colour.
            text.Bind(TextBlock.ForegroundProperty, new Binding("ChangePercentColor"));
            text.AddHandler(InputElement.PointerPressedEvent, OnCellDoubleClick, CellPressRouting);
            return text;
        }
    }
}
