/*
 * Builds a compact trading card for the selected symbol entirely in code: a header with symbol and
 * description, sell and buy buttons showing the price split into parts, a lot stepper under a
 * spread badge, a spread/swap strip, and low/high rows. BuildTradingCard places four section
 * builders into the rows of a fixed-width surface and wraps it in a Viewbox so the whole card
 * scales as one. Every value comes from bindings on property names of the inherited DataContext.
 * Every themed colour goes through BindResource, so those colours follow later resource changes.
 * Clicks go to the handler methods passed into the button factories.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.Input;
using ScottPlot;
using ScottPlot.Avalonia;
using BriveTra.Client;
using BriveTra.Core;
using GARVARIA.UI.Controls;
using GARVARIA.UI.Converters;
using GARVARIA.UI.Dialogs;
using Color = Avalonia.Media.Color;
using Cursor = Avalonia.Input.Cursor;
using FontFamily = Avalonia.Media.FontFamily;
using FontWeight = Avalonia.Media.FontWeight;
using HorizontalAlignment = Avalonia.Layout.HorizontalAlignment;
using Orientation = Avalonia.Layout.Orientation;
using Path = Avalonia.Controls.Shapes.Path;
using Style = Avalonia.Styling.Style;
using VerticalAlignment = Avalonia.Layout.VerticalAlignment;

namespace GARVARIA.UI.Views.ToolWindow;

public partial class SymbolsView : UserControl
{
    /// <summary>
    /// Avalonia reads a comma-separated family name as a fallback list, so the card uses the first
    /// of these fonts that is installed.
    /// </summary>
    private const string CardFontFamily = "Segoe UI, Arial, sans-serif";

    /// <summary>
    /// Row indices 0 to 3 must match the four Auto rows declared below; a builder given a duplicate
    /// index would overlap another section in the same row.
    /// </summary>
    private Control BuildTradingCard()
    {
        var header = BuildTradingCardHeader();
        Grid.SetRow(header, 0);

        var trading = BuildTradingCardButtons();
        Grid.SetRow(trading, 1);

        var info = BuildTradingCardInfo();
        Grid.SetRow(info, 2);

        var range = BuildTradingCardRange();
        Grid.SetRow(range, 3);

        // The fixed 264 width is the card's design size, and the Viewbox scales from it;
        // ClipToBounds keeps the square section corners inside the rounded border.
        var surface = new Border
        {
            Width = 264,
            CornerRadius = new CornerRadius(4),
            ClipToBounds = true,
            BorderThickness = new Thickness(1),
            Child = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
                Children = { header, trading, info, range }
            }
        };
        BindResource(surface, Border.BorderBrushProperty, "SymbolDialogSurfaceBorderBrush");
        BindResource(surface, Border.BackgroundProperty, "SymbolDialogSurfaceBgBrush");

        // Uniform stretch in both directions lets the card shrink or grow with its host, keeping
        // its proportions. The width cap of 400 stops it at about 400/264 ≈ 1.52 times the design
        // size.
        return new Viewbox
        {
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.Both,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MaxWidth = 400,
            Child = surface
        };
    }

    private static Control BuildTradingCardHeader()
    {
        // The icon geometry uses coordinates inside a 13-unit square, which the Canvas below
        // provides.
        var icon = new Path
        {
            Data = Geometry.Parse("M12.5 12.5H2.63333C1.8866 12.5 1.51323 12.5 1.22801 12.3547C0.97713 12.2268 0.773156 12.0229 0.645325 11.772C0.500001 11.4868 0.500001 11.1134 0.500001 10.3667V0.5M3.16667 8.5L6.5 4.5L9.16667 7.16667L12.5 3.16667"),
            StrokeThickness = 1.2,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round
        };
        BindResource(icon, Path.StrokeProperty, "SymbolDialogAccentBrush");

        // The Viewbox shrinks the 13×13 canvas to 11×11, a factor of about 0.85, so stroke width
        // scales with it.
        var iconBox = new Viewbox
        {
            Width = 11,
            Height = 11,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new Canvas { Width = 13, Height = 13, Children = { icon } }
        };
        Grid.SetColumn(iconBox, 0);

        var title = CreateCardText(11, FontWeight.Bold, "SymbolDialogTextBrush");
        Grid.SetColumn(title, 1);
        title.Bind(TextBlock.TextProperty, new Binding("Symbol"));
        title.VerticalAlignment = VerticalAlignment.Center;
        title.Margin = new Thickness(6, 0, 0, 0);

        var subtitle = CreateCardText(9, FontWeight.Normal, "SymbolDialogMutedTextBrush");
        Grid.SetColumn(subtitle, 2);
        subtitle.Bind(TextBlock.TextProperty, new Binding("Description"));
        subtitle.VerticalAlignment = VerticalAlignment.Center;

        // The "Auto,*,Auto" columns let the title take the remaining width between the icon and
        // the right-hand subtitle.
        var header = new Border
        {
            Height = 24,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Margin = new Thickness(8, 0, 8, 0),
                Children = { iconBox, title, subtitle }
            }
        };
        BindResource(header, Border.BackgroundProperty, "SymbolsHeaderGradientBrush");
        BindResource(header, Border.BorderBrushProperty, "SymbolDialogRowBorderBrush");
        return header;
    }

    private Control BuildTradingCardButtons()
    {
        // The colours are packed ARGB values (Color.FromUInt32 reads them that way): top and
        // bottom of the face gradient, then the caption and pip colour. "Bid" is the DataContext
        // property bound as the sell price.
        var sell = CreateTradeButton("SELL", 0xFFE5484Du, 0xFFC22E33u, 0xFFFFD9DAu, HorizontalAlignment.Left, "Bid", OnTradingCardSellClicked);
        Grid.SetColumn(sell, 0);
        sell.Margin = new Thickness(0, 0, 3, 0);

        var spreadText = CreateCardText(9, FontWeight.Medium, "SymbolDialogTextBrush");
        // The badge shows the spread in points, as the grid's Spread column does.
        spreadText.Bind(TextBlock.TextProperty, new Binding("SpreadText"));
        spreadText.VerticalAlignment = VerticalAlignment.Center;
        spreadText.HorizontalAlignment = HorizontalAlignment.Center;

        var spreadBadge = new Border
        {
            CornerRadius = new CornerRadius(2),
            Height = 15,
            HorizontalAlignment = HorizontalAlignment.Center,
            Padding = new Thickness(5, 0, 5, 0),
            BorderThickness = new Thickness(1),
            Child = spreadText
        };
        BindResource(spreadBadge, Border.BorderBrushProperty, "SymbolDialogRowBorderBrush");
        BindResource(spreadBadge, Border.BackgroundProperty, "SymbolDialogButtonBgBrush");

        var decrease = CreateLotButton("M0,0 L5,4 L10,0Z", OnTradingLotDecrease);
        Grid.SetColumn(decrease, 0);

        // The lot text starts at "0.01" and has no binding, so anything that changes the lot must
        // write Text itself; the class name marks it for styling or lookup.
        var lotText = CreateCardText(9, FontWeight.Medium, "SymbolDialogTextBrush");
        lotText.Classes.Add("TradingLotText");
        lotText.Text = "0.01";
        lotText.HorizontalAlignment = HorizontalAlignment.Center;
        lotText.VerticalAlignment = VerticalAlignment.Center;

        var lotBox = new Border { Child = lotText };
        Grid.SetColumn(lotBox, 1);
        BindResource(lotBox, Border.BackgroundProperty, "SymbolDialogInputBgBrush");

        var increase = CreateLotButton("M0,4 L5,0 L10,4Z", OnTradingLotIncrease);
        Grid.SetColumn(increase, 2);

        // Column widths 15+34+15 give a 64-wide frame, which fits the 70-wide middle column of the
        // button row. ClipToBounds keeps the square arrow buttons inside the rounded corners.
        var lotFrame = new Border
        {
            CornerRadius = new CornerRadius(2),
            ClipToBounds = true,
            HorizontalAlignment = HorizontalAlignment.Center,
            BorderThickness = new Thickness(1),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("15,34,15"),
                Height = 16,
                Children = { decrease, lotBox, increase }
            }
        };
        BindResource(lotFrame, Border.BorderBrushProperty, "SymbolDialogInputBorderBrush");

        // Badge height 15 plus spacing 4 plus frame height 16 totals 35, which fits the 46-high
        // row.
        var lotPanel = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 4,
            Children = { spreadBadge, lotFrame }
        };
        Grid.SetColumn(lotPanel, 1);

        var buy = CreateTradeButton("BUY", 0xFF2E7CD6u, 0xFF1B5FB8u, 0xFFD6E6FFu, HorizontalAlignment.Right, "Ask", OnTradingCardBuyClicked);
        Grid.SetColumn(buy, 2);
        buy.Margin = new Thickness(3, 0, 0, 0);

        // Inside the surface's 1-pixel border the row gets 262, less the 6+6 margins leaves 250.
        // Less the 70 middle column leaves 180, so each trade button column is 90 wide, and 87
        // after its 3-pixel inner margin.
        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,70,*"),
            Margin = new Thickness(6, 6, 6, 4),
            Height = 46,
            Children = { sell, lotPanel, buy }
        };
    }

    /// <summary>
    /// The button's look comes from the gradient face Border, not the Button's own background.
    /// Hover and press feedback are styles that lower the face's opacity.
    /// </summary>
    private static Button CreateTradeButton(string caption, uint topColor, uint bottomColor, uint captionColor, HorizontalAlignment captionAlignment, string pricePath, EventHandler<RoutedEventArgs> onClick)
    {
        var captionText = new TextBlock
        {
            Text = caption,
            FontFamily = new FontFamily(CardFontFamily),
            FontSize = 9,
            FontWeight = FontWeight.Bold,
            Foreground = new ImmutableSolidColorBrush(captionColor),
            HorizontalAlignment = captionAlignment
        };
        Grid.SetRow(captionText, 0);

        // The pip part uses the caption colour at a smaller size, and is aligned to the top with a
        // 1-pixel offset so it sits raised after the larger prefix and suffix.
        var pip = CreatePricePart(TradingPriceConverter.PipInstance, pricePath, 9, captionColor, VerticalAlignment.Top);
        pip.Margin = new Thickness(1, 1, 0, 0);

        // All three parts get the same price path and Digits through their own converter instance,
        // so each shows its own slice of one formatted price.
        var prices = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 0,
            Children =
            {
                CreatePricePart(TradingPriceConverter.PrefixInstance, pricePath, 14, 0xFFFFFFFFu, VerticalAlignment.Center),
                CreatePricePart(TradingPriceConverter.SuffixInstance, pricePath, 14, 0xFFFFFFFFu, VerticalAlignment.Center),
                pip
            }
        };
        Grid.SetRow(prices, 1);

        var face = new Border
        {
            CornerRadius = new CornerRadius(3),
            ClipToBounds = true,
            Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.FromUInt32(topColor), 0),
                    new GradientStop(Color.FromUInt32(bottomColor), 1)
                }
            },
            Child = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*"),
                Margin = new Thickness(6, 3, 6, 3),
                Children = { captionText, prices }
            }
        };

        // The fully transparent background (alpha 0) lets the face gradient show, while the button
        // still receives pointer input across its whole area.
        var button = new Button
        {
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            CornerRadius = new CornerRadius(3),
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
            BorderThickness = new Thickness(0),
            Cursor = new Cursor(StandardCursorType.Hand),
            Content = face
        };
        // This handler is added without handledEventsToo, so it does not run if the click was
        // already marked handled before it reaches the button.
        button.AddHandler(Button.ClickEvent, onClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // The hover and press styles set the same property at the same specificity, so the press
        // style, added later, takes precedence while both states hold. Opacity then drops to 0.8
        // instead of 0.9.
        button.Styles.Add(new Style(x => x.OfType<Button>().Class(":pointerover").Child().OfType<Border>())
        {
            Setters = { new Setter(Visual.OpacityProperty, 0.9) }
        });
        button.Styles.Add(new Style(x => x.OfType<Button>().Class(":pressed").Child().OfType<Border>())
        {
            Setters = { new Setter(Visual.OpacityProperty, 0.8) }
        });
        return button;
    }

    /// <summary>
    /// The MultiBinding hands the converter the price first and the digit count second; the
    /// converter instance decides which part of the formatted price this block shows.
    /// </summary>
    private static RateLimitedTextBlock CreatePricePart(IMultiValueConverter converter, string pricePath, double fontSize, uint color, VerticalAlignment alignment)
    {
        var text = new RateLimitedTextBlock
        {
            FontFamily = new FontFamily(CardFontFamily),
            FontSize = fontSize,
            FontWeight = FontWeight.SemiBold,
            Foreground = new ImmutableSolidColorBrush(color),
            VerticalAlignment = alignment
        };
        text.Bind(RateLimitedTextBlock.TextProperty, new MultiBinding
        {
            Converter = converter,
            Bindings = { new Binding(pricePath), new Binding("Digits") }
        });
        return text;
    }

    /// <summary>
    /// A fixed 15×16 size matches the outer columns and height of the lot frame grid. Uniform
    /// stretch fits the arrow geometry into a 7×4 box whatever its raw coordinates.
    /// </summary>
    private static Button CreateLotButton(string arrowData, EventHandler<RoutedEventArgs> onClick)
    {
        var arrow = new Path
        {
            Data = Geometry.Parse(arrowData),
            Stretch = Stretch.Uniform,
            Width = 7,
            Height = 4
        };
        BindResource(arrow, Path.FillProperty, "SymbolDialogTextBrush");

        // The background comes from a theme resource, so these buttons keep the default button
        // hover chrome, unlike the trade buttons.
        var button = new Button
        {
            Padding = new Thickness(0),
            Width = 15,
            Height = 16,
            BorderThickness = new Thickness(0),
            Cursor = new Cursor(StandardCursorType.Hand),
            Content = arrow
        };
        BindResource(button, Button.BackgroundProperty, "SymbolDialogButtonBgBrush");
        button.AddHandler(Button.ClickEvent, onClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        return button;
    }

    /// <summary>
    /// The "*,Auto,*" columns split the strip into two equal halves around the separator, which
    /// keeps the separator centred whatever the spread text length.
    /// </summary>
    private static Control BuildTradingCardInfo()
    {
        var spreadLabel = CreateCardText(9, FontWeight.Normal, "SymbolDialogMutedTextBrush");
        spreadLabel.Text = "Spread: ";

        var spreadValue = CreateCardText(9, FontWeight.SemiBold, "SymbolDialogTextBrush");
        spreadValue.Bind(TextBlock.TextProperty, new Binding("SpreadText"));

        var spreadPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { spreadLabel, spreadValue }
        };
        Grid.SetColumn(spreadPanel, 0);

        var separator = new TextBlock
        {
            Text = "│",
            FontFamily = new FontFamily(CardFontFamily),
            FontSize = 9,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 4, 0)
        };
        Grid.SetColumn(separator, 1);
        // The separator's foreground is the row border brush, so it matches the divider lines
        // instead of the text colours.
        BindResource(separator, TextBlock.ForegroundProperty, "SymbolDialogRowBorderBrush");

        var swapLabel = CreateCardText(9, FontWeight.Normal, "SymbolDialogMutedTextBrush");
        swapLabel.Text = "Swap: ";

        var swapValue = CreateCardText(9, FontWeight.SemiBold, "SymbolDialogTextBrush");
        // Swap long/short as the specification shows them: the client's terms for the symbol
        // carry no swap, so both sides are zero.
        swapValue.Text = "0/0";

        var swapPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { swapLabel, swapValue }
        };
        Grid.SetColumn(swapPanel, 2);

        // A fixed height of 18 with 2 pixels of vertical padding leaves 14 for the 9-point text
        // line.
        var info = new Border
        {
            Margin = new Thickness(6, 0, 6, 0),
            CornerRadius = new CornerRadius(2),
            Padding = new Thickness(6, 2, 6, 2),
            Height = 18,
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,*"),
                Children = { spreadPanel, separator, swapPanel }
            }
        };
        BindResource(info, Border.BackgroundProperty, "SymbolDialogSectionBgBrush");
        return info;
    }

    /// <summary>
    /// Each row gets its own row index, 0 and 1, matching the two Auto rows; here the label and the
    /// bound property share the same name.
    /// </summary>
    private static Control BuildTradingCardRange()
    {
        return new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            Margin = new Thickness(6, 3, 6, 5),
            Children =
            {
                CreateRangeRow("Low", "Low", 0),
                CreateRangeRow("High", "High", 1)
            }
        };
    }

    /// <summary>
    /// The row index is set on the returned grid, so the parent grid needs at least row+1 row
    /// definitions for it to appear.
    /// </summary>
    private static Control CreateRangeRow(string label, string pricePath, int row)
    {
        var labelText = CreateCardText(9, FontWeight.Normal, "SymbolDialogMutedTextBrush");
        Grid.SetColumn(labelText, 0);
        labelText.Text = label;
        labelText.Margin = new Thickness(2, 0, 2, 0);
        labelText.VerticalAlignment = VerticalAlignment.Center;

        var valueText = CreateCardText(9, FontWeight.SemiBold, "SymbolDialogTextBrush");
        Grid.SetColumn(valueText, 1);
        valueText.HorizontalAlignment = HorizontalAlignment.Right;
        valueText.Margin = new Thickness(0, 0, 2, 0);
        valueText.VerticalAlignment = VerticalAlignment.Center;
        // PriceFormatConverter receives the price and Digits in that order, the same pair the
        // trade button parts use, so low and high follow the symbol's precision.
        valueText.Bind(TextBlock.TextProperty, new MultiBinding
        {
            Converter = PriceFormatConverter.Instance,
            Bindings = { new Binding(pricePath), new Binding("Digits") }
        });

        // The Auto label column sizes to the text, and the star column takes the rest, where the
        // right-aligned value sits against the right edge.
        var rowGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Height = 16,
            Children = { labelText, valueText }
        };
        Grid.SetRow(rowGrid, row);
        return rowGrid;
    }

    /// <summary>
    /// The text colour is resolved by resource key rather than set once, so it follows theme
    /// resource changes like the other themed parts of the card.
    /// </summary>
    private static TextBlock CreateCardText(double fontSize, FontWeight weight, string foregroundKey)
    {
        var text = new TextBlock
        {
            FontFamily = new FontFamily(CardFontFamily),
            FontSize = fontSize,
            FontWeight = weight
        };
        BindResource(text, TextBlock.ForegroundProperty, foregroundKey);
        return text;
    }

    /// <summary>
    /// GetResourceObservable looks the key up from the control's position in the logical tree and
    /// pushes a new value whenever that resource changes. Until the control is attached, the key
    /// may not resolve.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string resourceKey)
    {
        target.Bind(property, target.GetResourceObservable(resourceKey));
    }
}
