/*
 * Builds in code the control that shows one suggestion: a clickable border around two text lines
 * bound to the item's Name and Description. Presses and double taps on it go to
 * OnSuggestionClicked and OnSuggestionDoubleTapped.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using Avalonia.Styling;

namespace GARVARIA.UI.Views.ToolWindow
{
    public partial class MarketWatchView : UserControl
    {
        // ── Suggestion item template ──────────────────────────────────────

        private Control BuildSuggestionItem()
        {
            // The brush has zero alpha, so it is invisible but not null, which lets the whole
            // padded area take pointer hits rather than only the text.
            var border = new Border
            {
                Background = new ImmutableSolidColorBrush(Color.FromUInt32(0x00FFFFFF)),
                Padding = new Thickness(8, 6, 8, 6),
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            // The handlers sit on the border, so presses on either text line bubble up to them.
            border.AddHandler(InputElement.PointerPressedEvent, OnSuggestionClicked);
            border.AddHandler(InputElement.DoubleTappedEvent, OnSuggestionDoubleTapped);

            var hoverStyle = new Style(x => x.OfType<Border>().Class(":pointerover"));
            hoverStyle.Setters.Add(new Setter(Border.BackgroundProperty,
                new ImmutableSolidColorBrush(Color.FromUInt32(0xFFF0F0F0))));
            border.Styles.Add(hoverStyle);

            var panel = new StackPanel();
            border.Child = panel;

            var title = new TextBlock { FontWeight = FontWeight.SemiBold };
            // The bindings have no source, so they resolve against the inherited DataContext, the
            // suggestion this control displays.
            title.Bind(TextBlock.TextProperty, new Binding("Name"));
            panel.Children.Add(title);

            var detail = new TextBlock
            {
                FontSize = 9,
                Foreground = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF666666))
            };
            detail.Bind(TextBlock.TextProperty, new Binding("Description"));
            panel.Children.Add(detail);

            return border;
        }

        /// <summary>
        /// Members take the values 0 to 3 in declared order.
        /// </summary>
        private enum MarketWatchTab { Symbols, Ticks, Details, Trading }
    }
}
