/*
 * Shows a symbol's specification as a scrolling list of rows built in code. The window binds its
 * title and its item source to the view model in its DataContext, and the item template turns each
 * SpecRow into a six-column grid. Symbol, section and column header rows drop the icon and use
 * semibold text, and symbol headers are also larger. Column spans let a header's name and value,
 * or a value row without extra columns, stretch over cells that would stay empty.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using GARVARIA.UI.Converters;
using GARVARIA.UI.ViewModels;

namespace GARVARIA.UI.Views.ToolWindow;

/// <summary>
/// The symbol specification table (Market Watch "Specification"); its DataContext is a
/// <see cref="SymbolSpecificationViewModel"/>.
/// </summary>
public class SymbolSpecificationWindow : Window
{
    public SymbolSpecificationWindow()
    {
        Width = 560;
        Height = 640;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        this.Bind(TitleProperty, new Binding(nameof(SymbolSpecificationViewModel.Header)));

        var list = new ItemsControl { ItemTemplate = new FuncDataTemplate<SpecRow>((row, _) => BuildRow(row)) };
        list.Bind(ItemsControl.ItemsSourceProperty, new Binding(nameof(SymbolSpecificationViewModel.Rows)));
        Content = new ScrollViewer { Content = list, Padding = new Thickness(8) };
    }

    /// <summary>
    /// A null row yields an empty Panel, so the template still returns a control.
    /// </summary>
    private static Control BuildRow(SpecRow? row)
    {
        if (row == null)
            return new Panel();

        // Column 0 (22 px) holds the icon, and columns 1 to 5 take Name, Value, Col2, Col3 and
        // Col4; alternate rows get a faint grey tint.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("22,2*,2*,*,*,*"),
            MinHeight = 22,
            Background = row.IsAlternate ? new SolidColorBrush(Color.FromArgb(0x14, 0x80, 0x80, 0x80)) : Brushes.Transparent
        };
        var heading = row.IsSymbolHeader || row.IsSectionHeader || row.IsColumnHeader;

        if (!heading)
            grid.Children.Add(new ContentControl { Content = SpecIconConverter.Instance.Convert(row.Icon, typeof(Control), null, System.Globalization.CultureInfo.InvariantCulture), VerticalAlignment = VerticalAlignment.Center });

        var cells = new[] { row.Name, row.Value, row.Col2, row.Col3, row.Col4 };
        for (int i = 0; i < cells.Length; i++)
        {
            var text = new TextBlock
            {
                Text = cells[i],
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = heading ? FontWeight.SemiBold : FontWeight.Normal,
                FontSize = row.IsSymbolHeader ? 14 : 12,
                Margin = new Thickness(4, 0)
            };
            Grid.SetColumn(text, i + 1);
            // The name of a header row and a plain name/value row spread over the free columns.
            if (i == 0 && (row.IsSymbolHeader || row.IsSectionHeader))
                Grid.SetColumnSpan(text, 2);
            // For symbol and section headers the value moves to column 3 and spans columns 3 to 5,
            // after the name's two columns.
            if (i == 1 && (row.IsSymbolHeader || row.IsSectionHeader))
            {
                Grid.SetColumn(text, 3);
                Grid.SetColumnSpan(text, 3);
            }
            // A plain row with an empty Col2 lets its value span columns 2 to 5.
            if (i == 1 && !heading && row.Col2.Length == 0)
                Grid.SetColumnSpan(text, 4);
            grid.Children.Add(text);
        }
        return grid;
    }
}
