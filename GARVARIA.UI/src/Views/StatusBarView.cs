/*
 * Builds the status strip in code instead of markup. The control binds its own DataContext to the
 * StatusBarViewModel property of the DataContext it inherits, so every later binding path is
 * relative to that view model. Connection state is a dot, a status text and a reconnecting note,
 * which share one tooltip. Each other figure is a caption and value pair that hides itself while
 * its value is empty.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace GARVARIA.UI.Views;

/// <summary>
/// The strip at the bottom of the main window: connection state (coloured dot and text, details in
/// the tooltip), server, account, balance and equity. Its DataContext is the main view model's
/// StatusBarViewModel.
/// </summary>
public class StatusBarView : UserControl
{
    public StatusBarView()
    {
        // This binding resolves against the inherited DataContext and then replaces it for this
        // control and its children, so paths such as "Connection.StatusText" below start from the
        // status bar view model.
        this.Bind(DataContextProperty, new Binding("StatusBarViewModel"));

        var dot = new Ellipse { Width = 8, Height = 8, VerticalAlignment = VerticalAlignment.Center };
        dot.Bind(Shape.FillProperty, new Binding("Connection.StatusColor"));

        var status = Label("Connection.StatusText");
        var reconnecting = Label("Connection.ReconnectingText");
        // The reconnecting text always sits in the row but is visible only while
        // Connection.IsReconnecting is true.
        reconnecting.Bind(IsVisibleProperty, new Binding("Connection.IsReconnecting"));

        var connection = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children = { dot, status, reconnecting }
        };
        // The tooltip is set on the whole connection panel, so hovering the dot or either text
        // shows it.
        connection.Bind(ToolTip.TipProperty, new Binding("Connection.TooltipText"));

        var items = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 18,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                connection,
                Labelled("Server:", "ServerName"),
                Labelled("Account:", "AccountText"),
                Labelled("Balance:", "BalanceText"),
                Labelled("Equity:", "EquityText")
            }
        };

        Content = new Border
        {
            Height = 24,
            Padding = new Thickness(8, 0),
            BorderThickness = new Thickness(0, 1, 0, 0),
            BorderBrush = new SolidColorBrush(Color.Parse("#40808080")),
            Child = items
        };
    }

    /// <summary>
    /// Creates one centred, size-11 TextBlock bound to the given path; it serves the connection
    /// texts and the values of Labelled pairs.
    /// </summary>
    private static TextBlock Label(string path)
    {
        var text = new TextBlock { FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
        text.Bind(TextBlock.TextProperty, new Binding(path));
        return text;
    }

    /// <summary>
    /// Binds the panel's visibility to the same path as its value, so the caption and the value
    /// show or hide together.
    /// </summary>
    private static Control Labelled(string caption, string path)
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Children = { new TextBlock { Text = caption, FontSize = 11, Opacity = 0.7, VerticalAlignment = VerticalAlignment.Center }, Label(path) }
        };
        // An empty value (no login yet) hides its caption too.
        panel.Bind(IsVisibleProperty, new Binding(path) { Converter = Avalonia.Data.Converters.StringConverters.IsNotNullOrEmpty });
        return panel;
    }
}
