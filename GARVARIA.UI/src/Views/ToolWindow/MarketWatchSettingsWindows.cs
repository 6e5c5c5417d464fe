using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using GARVARIA.Domain.Models;
using GARVARIA.UI.ViewModels;

namespace GARVARIA.UI.Views.ToolWindow;

/// <summary>
/// Market Watch properties (context menu "Properties"): the view model's display switches.
/// </summary>
public class MarketWatchPropertiesWindow : Window
{
    public MarketWatchPropertiesWindow()
    {
        Title = "Market Watch Properties";
        Width = 300;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
    }

    public void Initialize(SymbolsViewModel viewModel)
    {
        DataContext = viewModel;
        var panel = new StackPanel { Margin = new Thickness(12), Spacing = 6 };
        panel.Children.Add(CreateCheck("Auto arrange", nameof(SymbolsViewModel.AutoArrange)));
        panel.Children.Add(CreateCheck("Grid", nameof(SymbolsViewModel.ShowGrid)));
        panel.Children.Add(CreateCheck("High/Low", nameof(SymbolsViewModel.ShowHighLow)));
        panel.Children.Add(CreateCheck("Time", nameof(SymbolsViewModel.ShowTime)));
        panel.Children.Add(CreateCheck("Highlight price changes", nameof(SymbolsViewModel.BackgroundCellsHighlight)));
        var close = new Button { Content = "OK", HorizontalAlignment = HorizontalAlignment.Right, MinWidth = 70 };
        close.Click += (_, _) => Close();
        panel.Children.Add(close);
        Content = panel;
    }

    private static CheckBox CreateCheck(string text, string path)
    {
        var check = new CheckBox { Content = text };
        check.Bind(CheckBox.IsCheckedProperty, new Binding(path) { Mode = BindingMode.TwoWay });
        return check;
    }
}

/// <summary>
/// Market Watch view settings (context menu "View Settings"): which columns are shown.
/// </summary>
public class ViewSettingsWindow : Window
{
    public ViewSettingsWindow()
    {
        Title = "Market Watch Columns";
        Width = 280;
        Height = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
    }

    public void Initialize(SymbolsViewModel viewModel)
    {
        var list = new ItemsControl
        {
            ItemsSource = viewModel.ColumnOptions,
            ItemTemplate = new FuncDataTemplate<ColumnOption>((_, _) =>
            {
                var check = new CheckBox();
                check.Bind(ContentControl.ContentProperty, new Binding(nameof(ColumnOption.Header)));
                check.Bind(CheckBox.IsCheckedProperty, new Binding(nameof(ColumnOption.IsChecked)) { Mode = BindingMode.TwoWay });
                return check;
            })
        };
        var close = new Button { Content = "OK", HorizontalAlignment = HorizontalAlignment.Right, MinWidth = 70, Margin = new Thickness(0, 8, 0, 0) };
        close.Click += (_, _) => Close();
        var root = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(close, Avalonia.Controls.Dock.Bottom);
        root.Children.Add(close);
        root.Children.Add(new ScrollViewer { Content = list });
        Content = root;
    }
}

/// <summary>
/// Popup prices: a small window that stays on top with the live bid and ask of the given symbols.
/// </summary>
public class SymbolsPopupWindow : Window
{
    public SymbolsPopupWindow(IReadOnlyList<MarketSymbol> symbols)
    {
        Title = "Popup Prices";
        Width = 320;
        SizeToContent = SizeToContent.Height;
        MaxHeight = 600;
        Topmost = true;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var list = new ItemsControl
        {
            ItemsSource = symbols,
            ItemTemplate = new FuncDataTemplate<MarketSymbol>((_, _) =>
            {
                var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*"), Margin = new Thickness(8, 2) };
                row.Children.Add(CreateCell(nameof(MarketSymbol.Symbol), 0, FontWeight.SemiBold));
                row.Children.Add(CreateCell(nameof(MarketSymbol.Bid), 1, FontWeight.Normal));
                row.Children.Add(CreateCell(nameof(MarketSymbol.Ask), 2, FontWeight.Normal));
                return row;
            })
        };
        Content = new ScrollViewer { Content = list };
    }

    private static TextBlock CreateCell(string path, int column, FontWeight weight)
    {
        var text = new TextBlock { FontSize = 14, FontWeight = weight };
        text.Bind(TextBlock.TextProperty, new Binding(path));
        Grid.SetColumn(text, column);
        return text;
    }
}
