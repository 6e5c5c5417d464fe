/*
 * Builds, in code rather than markup, the card that displays one device. `CurrentDeviceTemplate`
 * calls `BuildCurrentDeviceCard` for each item it renders, and that method stacks a header, a
 * separator and a details grid. Every `Binding` here has no source, so it resolves against the
 * card's DataContext, which is the templated item. That item needs properties named `Icon`,
 * `DeviceName`, `Subtitle`, `Platform`, `OperatingSystem`, `IpAddress`, `DeviceId`, `Location`,
 * `LoginMethod` and `AppVersion`, or those fields stay empty. Brushes taken from dynamic resources
 * follow resource changes, while the hard-coded colour brushes never change.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace GARVARIA.UI.Views.ToolWindow;

public partial class DevicesWindow : Window
{
    /// <summary>
    /// Avalonia reads the comma-separated names as a fallback list and uses the first font that is
    /// available on the machine.
    /// </summary>
    private static readonly FontFamily MonospaceFont = new FontFamily("Consolas,Menlo,monospace");

    /// <summary>
    /// Both template arguments, the data item and the name scope, are ignored, and each call builds
    /// a fresh card. The item reaches the card only as its DataContext, which is what the bindings
    /// below read from.
    /// </summary>
    internal static readonly FuncDataTemplate<object> CurrentDeviceTemplate =
        new FuncDataTemplate<object>((_, _) => BuildCurrentDeviceCard());

    [RequiresUnreferencedCode("Calls Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(IServiceProvider, Object)")]
    public DevicesWindow()
    {
        // Fills this window from its companion XAML. The attribute above passes the trimming
        // warning for this call on to callers of the constructor.
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// The order in which children are added to the StackPanel is the vertical order on screen:
    /// header, then separator line, then details.
    /// </summary>
    private static Border BuildCurrentDeviceCard()
    {
        var card = new Border();
        card.Classes.Add("CurrentDeviceCard");

        var content = new StackPanel { Spacing = 3 };
        card.Child = content;

        content.Children.Add(BuildHeader());

        var separator = new Border();
        separator.Classes.Add("DvSeparator");
        content.Children.Add(separator);

        content.Children.Add(BuildDetails());

        return card;
    }

    private static Grid BuildHeader()
    {
        // The two Auto columns size to the icon and the badge, and the star column gives all
        // remaining width to the titles.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };

        var icon = new SelectableTextBlock
        {
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 7, 0)
        };
        Grid.SetColumn(icon, 0);
        icon.Bind(TextBlock.TextProperty, new Binding("Icon"));
        header.Children.Add(icon);

        var titles = new StackPanel { Spacing = 0 };
        Grid.SetColumn(titles, 1);

        var name = new SelectableTextBlock
        {
            FontFamily = FontFamily.Default,
            FontSize = 10,
            FontWeight = FontWeight.Bold
        };
        name.Bind(TextBlock.TextProperty, new Binding("DeviceName"));
        // A DynamicResourceExtension binding re-reads the brush whenever that resource changes,
        // for example when the theme is switched.
        name.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("ToolGlassPrimaryTextBrush"));
        titles.Children.Add(name);

        var subtitle = new SelectableTextBlock
        {
            FontFamily = FontFamily.Default,
            FontSize = 10
        };
        subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        subtitle.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("ToolGlassSecondaryTextBrush"));
        titles.Children.Add(subtitle);

        header.Children.Add(titles);

        var statusBadge = new Border();
        Grid.SetColumn(statusBadge, 2);
        statusBadge.Classes.Add("DvBadge");
        statusBadge.Bind(Border.BackgroundProperty, new DynamicResourceExtension("InfoAccountDeviceButtonBgBrush"));

        var statusContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2
        };
        // The dot and the "Online" text are constants rather than bindings, so every card shows
        // the same status whatever its item contains.
        statusContent.Children.Add(new SelectableTextBlock
        {
            Text = "●",
            FontSize = 5,
            Foreground = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF4CAF50)),
            VerticalAlignment = VerticalAlignment.Center
        });
        statusContent.Children.Add(new SelectableTextBlock
        {
            Text = "Online",
            FontSize = 10,
            FontWeight = FontWeight.Bold,
            Foreground = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF2E7D32)),
            FontFamily = FontFamily.Default
        });
        statusBadge.Child = statusContent;

        header.Children.Add(statusBadge);

        return header;
    }

    private static Grid BuildDetails()
    {
        // Six Auto rows hold label/value pairs at indices 0 to 5. A seventh pair would need
        // another entry in RowDefinitions. The label column is fixed at 70 wide.
        var details = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("70,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto"),
            RowSpacing = 1
        };

        details.Children.Add(CreateDetailLabel("Platform", 0));
        details.Children.Add(CreateDetailValue("Platform", 0, FontFamily.Default));

        details.Children.Add(CreateDetailLabel("OS", 1));
        var operatingSystem = CreateDetailValue("OperatingSystem", 1, FontFamily.Default);
        // Because the row height is Auto, wrapping lets a long OS string grow the row instead of
        // being cut off at the column edge.
        operatingSystem.TextWrapping = TextWrapping.Wrap;
        details.Children.Add(operatingSystem);

        details.Children.Add(CreateDetailLabel("IP", 2));

        // Row 2 holds a vertical stack of two lines, the IP address and the device ID, instead of
        // a single value from `CreateDetailValue`.
        var network = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 0,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetRow(network, 2);
        Grid.SetColumn(network, 1);

        var ipAddress = new SelectableTextBlock
        {
            FontFamily = MonospaceFont,
            FontSize = 10,
            FontWeight = FontWeight.SemiBold
        };
        ipAddress.Bind(TextBlock.TextProperty, new Binding("IpAddress"));
        ipAddress.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("ToolGlassPrimaryTextBrush"));
        network.Children.Add(ipAddress);

        var deviceId = new SelectableTextBlock
        {
            FontFamily = MonospaceFont,
            FontSize = 10,
            TextWrapping = TextWrapping.Wrap
        };
        // With a `DeviceId` of "abc123", the text reads "Device ID: abc123". The tooltip on the
        // next bound property shows the raw ID without the prefix.
        deviceId.Bind(TextBlock.TextProperty, new Binding("DeviceId") { StringFormat = "Device ID: {0}" });
        deviceId.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("ToolGlassMutedTextBrush"));
        deviceId.Bind(ToolTip.TipProperty, new Binding("DeviceId"));
        network.Children.Add(deviceId);

        details.Children.Add(network);

        details.Children.Add(CreateDetailLabel("Location", 3));
        details.Children.Add(CreateDetailValue("Location", 3, FontFamily.Default));

        details.Children.Add(CreateDetailLabel("Login", 4));

        var loginBadge = new Border();
        Grid.SetRow(loginBadge, 4);
        Grid.SetColumn(loginBadge, 1);
        loginBadge.Classes.Add("DvBadge");
        // This is a fixed brush, unlike the badge in the header, so it does not follow theme
        // resources.
        loginBadge.Background = new ImmutableSolidColorBrush(Color.FromUInt32(0x182196F3));

        var loginMethod = new SelectableTextBlock
        {
            FontSize = 10,
            FontWeight = FontWeight.Bold,
            Foreground = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF1565C0)),
            FontFamily = FontFamily.Default
        };
        loginMethod.Bind(TextBlock.TextProperty, new Binding("LoginMethod"));
        loginBadge.Child = loginMethod;

        details.Children.Add(loginBadge);

        details.Children.Add(CreateDetailLabel("Version", 5));
        // `AppVersion` uses the monospace font, like the IP and ID lines, while the other values
        // use the default font.
        details.Children.Add(CreateDetailValue("AppVersion", 5, MonospaceFont));

        return details;
    }

    /// <summary>
    /// Labels carry constant text in column 0 and use the muted brush. The row passed in must match
    /// the row given to the value it describes.
    /// </summary>
    private static SelectableTextBlock CreateDetailLabel(string text, int row)
    {
        var label = new SelectableTextBlock
        {
            Text = text,
            FontFamily = FontFamily.Default,
            FontSize = 10,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetRow(label, row);
        Grid.SetColumn(label, 0);
        label.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("ToolGlassMutedTextBrush"));
        return label;
    }

    /// <summary>
    /// `path` names the item property to bind. Callers pass the same row as the matching label so
    /// the two line up in column 1.
    /// </summary>
    private static SelectableTextBlock CreateDetailValue(string path, int row, FontFamily fontFamily)
    {
        var value = new SelectableTextBlock
        {
            FontFamily = fontFamily,
            FontSize = 10,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetRow(value, row);
        Grid.SetColumn(value, 1);
        value.Bind(TextBlock.TextProperty, new Binding(path));
        value.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("ToolGlassPrimaryTextBrush"));
        return value;
    }
}
