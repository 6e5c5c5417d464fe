using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using GARVARIA.Domain.Journal;
using GARVARIA.UI.Converters;

namespace GARVARIA.UI.Views;

/// <summary>
/// The terminal's Journal tool: one row per journal entry (time, source, message), newest at the
/// bottom. Its DataContext is the JournalViewModel.
/// </summary>
public class JournalView : UserControl
{
    public JournalView()
    {
        var list = new ListBox
        {
            ItemTemplate = new FuncDataTemplate<JournalEntry>((_, _) => BuildRow(), supportsRecycling: true)
        };
        list.Bind(ItemsControl.ItemsSourceProperty, new Binding("Entries"));

        // New entries arrive at the end; the list follows them while it is shown.
        list.Items.CollectionChanged += (_, _) =>
        {
            if (list.ItemCount > 0)
                list.ScrollIntoView(list.ItemCount - 1);
        };

        Content = list;
    }

    private static Control BuildRow()
    {
        var time = new TextBlock { Width = 150, FontSize = 11 };
        time.Bind(TextBlock.TextProperty, new Binding(nameof(JournalEntry.Time)) { StringFormat = "{0:yyyy.MM.dd HH:mm:ss.fff}" });

        var source = new TextBlock { Width = 110, FontSize = 11 };
        source.Bind(TextBlock.TextProperty, new Binding(nameof(JournalEntry.Source)));
        source.Bind(TextBlock.ForegroundProperty, new Binding(nameof(JournalEntry.Source)) { Converter = JournalSourceColorConverter.Instance });

        var message = new TextBlock { FontSize = 11, TextWrapping = Avalonia.Media.TextWrapping.NoWrap };
        message.Bind(TextBlock.TextProperty, new Binding(nameof(JournalEntry.Message)));

        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0),
            Children = { time, source, message }
        };
    }
}
