/*
 * Builds the whole device-sessions window in code: the window chrome, a set of class-keyed styles,
 * and a control tree. The tree's bindings resolve by property name against the window's
 * DataContext, matching the DevicesViewModel properties. The window has no system title bar, so
 * the custom header handles dragging and closing. Most brushes come through dynamic resources, so
 * theme resources can change the colours at run time. Button handlers forward to the view model
 * only when the DataContext is a DevicesViewModel, and closing the window clears the DataContext.
 */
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
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Styling;
using System;
using System.Collections;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using GARVARIA.Domain.DTOs;
using GARVARIA.UI.ViewModels.ToolWindow;

namespace GARVARIA.UI.Views.ToolWindow;

public partial class DevicesWindow : Window
{
    /// <summary>
    /// Wraps the single CurrentDevice in a one-element array so an ItemsControl can render it
    /// through its item template. A null device yields a null source, which shows no items.
    /// </summary>
    private static readonly FuncValueConverter<DeviceSessionDto?, IEnumerable?> SingleItemConverter =
        new(device => device == null ? null : new[] { device });

    public DevicesWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Window properties are set before the styles and content are added. The window has
    /// border-only decorations, a transparent background, an acrylic blur hint and a client area
    /// extended with NoChrome hints. It therefore draws no title bar of its own, and the header
    /// built in BuildHeader supplies moving and closing.
    /// </summary>
    private void InitializeComponent()
    {
        Title = "Active Devices";
        Width = 420;
        Height = 620;
        MinWidth = 380;
        MinHeight = 480;
        CanResize = true;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SystemDecorations = SystemDecorations.BorderOnly;
        Background = Solid(0x00FFFFFF);
        TransparencyLevelHint = new[] { WindowTransparencyLevel.AcrylicBlur };
        ExtendClientAreaToDecorationsHint = true;
        ExtendClientAreaChromeHints = ExtendClientAreaChromeHints.NoChrome;
        Classes.Add("DevicesWindow");
        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://GARVARIA.UI/Assets/avalonia-logo.ico")));

        AddStyles();
        Content = BuildContent();
    }

    /// <summary>
    /// Each style is registered on the window and applies to every matching descendant by type and
    /// class name. Set fixes a value, while Res ties the property to a resource key that is looked
    /// up dynamically. Entries with a pseudo-class such as :pointerover, :pressed or :focus
    /// override only the properties that change in that state and rely on the base style for the
    /// rest.
    /// </summary>
    private void AddStyles()
    {
        // Colours are ARGB with alpha in the top byte, so 0x00FFFFFF is fully transparent and lets
        // the acrylic layer behind the card show through.
        Styles.Add(StyleFor(x => x.OfType<Window>().Class("DevicesWindow"),
            Set(TemplatedControl.BackgroundProperty, Solid(0x00FFFFFF))));

        // The outer card's 18 radius matches the acrylic layer, the glow border and the loading
        // overlay, so the stacked layers line up.
        Styles.Add(StyleFor(x => x.OfType<Border>().Class("DevicesCard"),
            Res(Border.BackgroundProperty, "ToolGlassCardBgBrush"),
            Res(Border.BorderBrushProperty, "ToolGlassCardBorderBrush"),
            Set(Border.BorderThicknessProperty, new Thickness(1.5)),
            Set(Border.CornerRadiusProperty, new CornerRadius(18)),
            Set(Visual.EffectProperty, new DropShadowEffect { Color = Color.FromUInt32(0xFF2A3A5C), OffsetX = 0, OffsetY = 12, BlurRadius = 36, Opacity = 0.2 })));

        // Draws only a top edge and ignores hit testing. It lies over the card and must not take
        // clicks meant for the controls beneath.
        Styles.Add(StyleFor(x => x.OfType<Border>().Class("DvInnerGlow"),
            Set(Border.BackgroundProperty, Solid(0x00FFFFFF)),
            Set(Border.BorderThicknessProperty, new Thickness(0, 1.5, 0, 0)),
            Res(Border.BorderBrushProperty, "ToolGlassInnerGlowBrush"),
            Set(Border.CornerRadiusProperty, new CornerRadius(18)),
            Set(InputElement.IsHitTestVisibleProperty, false)));

        // Rounds only the top corners so the header follows the card's upper edge.
        Styles.Add(StyleFor(x => x.OfType<Border>().Class("DevicesHeader"),
            Set(Border.CornerRadiusProperty, new CornerRadius(18, 18, 0, 0)),
            Set(Decorator.PaddingProperty, new Thickness(12, 9, 12, 9))));

        Styles.Add(StyleFor(x => x.OfType<Button>().Class("DvCloseBtn"),
            Res(TemplatedControl.BackgroundProperty, "ToolGlassCloseBgBrush"),
            Set(Layoutable.WidthProperty, 24d),
            Set(Layoutable.HeightProperty, 24d),
            Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(12)),
            Set(TemplatedControl.PaddingProperty, new Thickness(0)),
            Set(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
            Set(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            Set(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
            Set(TemplatedControl.BorderThicknessProperty, new Thickness(0))));

        Styles.Add(StyleFor(x => x.OfType<Button>().Class("DvCloseBtn").Class(":pointerover"),
            Res(TemplatedControl.BackgroundProperty, "ToolGlassCloseHoverBrush")));

        Styles.Add(StyleFor(x => x.OfType<Button>().Class("DvCloseBtn").Class(":pressed"),
            Res(TemplatedControl.BackgroundProperty, "ToolGlassClosePressedBrush")));

        Styles.Add(StyleFor(x => x.OfType<Border>().Class("DvSectionCard"),
            Res(Border.BackgroundProperty, "UserSearchAccountCardBgBrush"),
            Res(Border.BorderBrushProperty, "UserSearchAccountCardBorderBrush"),
            Set(Border.BorderThicknessProperty, new Thickness(1)),
            Set(Border.CornerRadiusProperty, new CornerRadius(8)),
            Set(Decorator.PaddingProperty, new Thickness(8, 6, 8, 6)),
            Set(Layoutable.MarginProperty, new Thickness(0, 0, 0, 5)),
            Set(Visual.EffectProperty, new DropShadowEffect { Color = Color.FromUInt32(0xFF304060), OffsetX = 0, OffsetY = 3, BlurRadius = 8, Opacity = 0.05 })));

        Styles.Add(StyleFor(x => x.OfType<Border>().Class("DeviceItemCard"),
            Res(Border.BackgroundProperty, "UserSearchAccountCardBgBrush"),
            Res(Border.BorderBrushProperty, "UserSearchAccountCardBorderBrush"),
            Set(Border.BorderThicknessProperty, new Thickness(1)),
            Set(Border.CornerRadiusProperty, new CornerRadius(7)),
            Set(Decorator.PaddingProperty, new Thickness(8, 6, 8, 6)),
            Set(Layoutable.MarginProperty, new Thickness(0, 0, 0, 4))));

        Styles.Add(StyleFor(x => x.OfType<Border>().Class("DeviceItemCard").Class(":pointerover"),
            Res(Border.BackgroundProperty, "UserSearchAccountCardHoverBgBrush")));

        // Uses fixed colours instead of resource keys, so this card does not follow theme changes.
        Styles.Add(StyleFor(x => x.OfType<Border>().Class("CurrentDeviceCard"),
            Set(Border.BackgroundProperty, Solid(0x15149632)),
            Set(Border.BorderBrushProperty, Solid(0x404CAF50)),
            Set(Border.BorderThicknessProperty, new Thickness(1)),
            Set(Border.CornerRadiusProperty, new CornerRadius(7)),
            Set(Decorator.PaddingProperty, new Thickness(8, 6, 8, 6)),
            Set(Layoutable.MarginProperty, new Thickness(0, 0, 0, 4))));

        Styles.Add(StyleFor(x => x.OfType<Border>().Class("DvBadge"),
            Set(Border.CornerRadiusProperty, new CornerRadius(4)),
            Set(Decorator.PaddingProperty, new Thickness(5, 1, 5, 1)),
            Set(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left),
            Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)));

        // The four button classes below repeat their font, cursor and border settings separately,
        // so editing one style leaves the others unchanged.
        Styles.Add(StyleFor(x => x.OfType<Button>().Class("DvActionBtn"),
            Set(TemplatedControl.BackgroundProperty, Solid(0x15E53935)),
            Set(TemplatedControl.ForegroundProperty, Solid(0xFFD32F2F)),
            Set(TemplatedControl.FontFamilyProperty, FontFamily.Default),
            Set(TemplatedControl.FontSizeProperty, 9d),
            Set(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
            Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(5)),
            Set(TemplatedControl.PaddingProperty, new Thickness(6, 2, 6, 2)),
            Set(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
            Set(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            Set(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right)));

        Styles.Add(StyleFor(x => x.OfType<Button>().Class("DvActionBtn").Class(":pointerover"),
            Set(TemplatedControl.BackgroundProperty, Solid(0x25E53935))));

        Styles.Add(StyleFor(x => x.OfType<Button>().Class("DvDangerBtn"),
            Set(TemplatedControl.BackgroundProperty, Solid(0x20E53935)),
            Set(TemplatedControl.ForegroundProperty, Solid(0xFFD32F2F)),
            Set(TemplatedControl.FontFamilyProperty, FontFamily.Default),
            Set(TemplatedControl.FontSizeProperty, 9d),
            Set(TemplatedControl.FontWeightProperty, FontWeight.Bold),
            Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
            Set(TemplatedControl.PaddingProperty, new Thickness(8, 4, 8, 4)),
            Set(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
            Set(TemplatedControl.BorderThicknessProperty, new Thickness(1.5)),
            Set(TemplatedControl.BorderBrushProperty, Solid(0x30E53935)),
            Set(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
            Set(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center)));

        Styles.Add(StyleFor(x => x.OfType<Button>().Class("DvDangerBtn").Class(":pointerover"),
            Set(TemplatedControl.BackgroundProperty, Solid(0x30E53935))));

        Styles.Add(StyleFor(x => x.OfType<Button>().Class("DvChangePassBtn"),
            Set(TemplatedControl.BackgroundProperty, Solid(0x15FF9800)),
            Set(TemplatedControl.ForegroundProperty, Solid(0xFFE65100)),
            Set(TemplatedControl.FontFamilyProperty, FontFamily.Default),
            Set(TemplatedControl.FontSizeProperty, 9d),
            Set(TemplatedControl.FontWeightProperty, FontWeight.Bold),
            Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
            Set(TemplatedControl.PaddingProperty, new Thickness(8, 4, 8, 4)),
            Set(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
            Set(TemplatedControl.BorderThicknessProperty, new Thickness(1.5)),
            Set(TemplatedControl.BorderBrushProperty, Solid(0x30FF9800)),
            Set(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
            Set(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center)));

        Styles.Add(StyleFor(x => x.OfType<Button>().Class("DvChangePassBtn").Class(":pointerover"),
            Set(TemplatedControl.BackgroundProperty, Solid(0x25FF9800))));

        Styles.Add(StyleFor(x => x.OfType<Button>().Class("DvPrimaryBtn"),
            Set(TemplatedControl.FontFamilyProperty, FontFamily.Default),
            Set(TemplatedControl.FontSizeProperty, 9d),
            Set(TemplatedControl.FontWeightProperty, FontWeight.Bold),
            Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
            Set(TemplatedControl.PaddingProperty, new Thickness(8, 4, 8, 4)),
            Set(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
            Set(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            Set(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
            Set(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center)));

        // Primary buttons get their background per instance, so the hover state lowers opacity
        // instead of replacing a brush.
        Styles.Add(StyleFor(x => x.OfType<Button>().Class("DvPrimaryBtn").Class(":pointerover"),
            Set(Visual.OpacityProperty, 0.9)));

        Styles.Add(StyleFor(x => x.OfType<Border>().Class("DvSeparator"),
            Set(Layoutable.HeightProperty, 1d),
            Res(Border.BackgroundProperty, "ToolGlassDividerBrush"),
            Set(Layoutable.MarginProperty, new Thickness(0, 4, 0, 4))));

        // The fixed 28 height keeps the three password boxes the same size. The focus state only
        // swaps the border brush.
        Styles.Add(StyleFor(x => x.OfType<TextBox>().Class("DvPasswordInput"),
            Set(TemplatedControl.FontFamilyProperty, FontFamily.Default),
            Set(TemplatedControl.FontSizeProperty, 9d),
            Set(Layoutable.HeightProperty, 28d),
            Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(5)),
            Set(TemplatedControl.PaddingProperty, new Thickness(6, 3, 6, 3)),
            Res(TemplatedControl.BackgroundProperty, "ToolGlassFieldBgBrush"),
            Res(TemplatedControl.ForegroundProperty, "ToolGlassFieldTextBrush"),
            Res(TemplatedControl.BorderBrushProperty, "ToolGlassFieldBorderBrush"),
            Set(TemplatedControl.BorderThicknessProperty, new Thickness(1.5))));

        Styles.Add(StyleFor(x => x.OfType<TextBox>().Class("DvPasswordInput").Class(":focus"),
            Res(TemplatedControl.BorderBrushProperty, "ToolGlassFieldFocusBorderBrush")));

        // Shares the card's 18 radius because the overlay covers both grid rows, header included.
        Styles.Add(StyleFor(x => x.OfType<Border>().Class("DvLoadingOverlay"),
            Res(Border.BackgroundProperty, "InfoAccountLoadingOverlayBrush"),
            Set(Border.CornerRadiusProperty, new CornerRadius(18))));

        Styles.Add(StyleFor(x => x.OfType<Border>().Class("DvStatusBar"),
            Res(Border.BackgroundProperty, "InfoAccountDeviceButtonBgBrush"),
            Set(Border.CornerRadiusProperty, new CornerRadius(6)),
            Set(Decorator.PaddingProperty, new Thickness(8, 4, 8, 4)),
            Set(Layoutable.MarginProperty, new Thickness(0, 0, 0, 5))));
    }

    /// <summary>
    /// Stacks three layers in a Panel, each with a margin of 5: the acrylic blur at the back, the
    /// card holding the content grid, and the glow border on top. Only the middle layer takes
    /// input.
    /// </summary>
    private Control BuildContent()
    {
        var acrylic = new ExperimentalAcrylicBorder { IsHitTestVisible = false, CornerRadius = new CornerRadius(18), Margin = new Thickness(5) };
        var material = new ExperimentalAcrylicMaterial { BackgroundSource = AcrylicBackgroundSource.Digger, TintOpacity = 0.88, MaterialOpacity = 0.78 };
        // Binding the tint to a resource observable updates the blur tint whenever that resource
        // changes, such as on a theme switch.
        material.Bind(ExperimentalAcrylicMaterial.TintColorProperty, acrylic.GetResourceObservable("InfoAccountAcrylicTintColor"));
        acrylic.Material = material;

        // Row 0 sizes to the header and row 1 takes the remaining height for the scrolling body.
        var grid = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        grid.Children.Add(BuildHeader());
        // Horizontal scrolling is disabled, so the body is measured to the viewer's width and only
        // scrolls vertically.
        grid.Children.Add(new ScrollViewer
        {
            [Grid.RowProperty] = 1,
            Padding = new Thickness(8, 6, 8, 8),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = BuildBody()
        });
        // Added last, so it draws over both rows while IsLoading is true.
        grid.Children.Add(BuildLoadingOverlay());

        return new Panel
        {
            Children =
            {
                acrylic,
                new Border { Classes = { "DevicesCard" }, Margin = new Thickness(5), Child = grid },
                new Border { Classes = { "DvInnerGlow" }, Margin = new Thickness(5), IsHitTestVisible = false }
            }
        };
    }

    /// <summary>
    /// Builds the header from three parts in Auto, *, Auto columns: an icon, the title with the
    /// login age below it, and the close button.
    /// </summary>
    private Border BuildHeader()
    {
        var header = new Border { [Grid.RowProperty] = 0, Classes = { "DevicesHeader" } };
        // Without a system title bar, pressing on this header is the only way to move the window.
        header.PointerPressed += OnTitleBarPointerPressed;

        var gradient = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative)
        };
        // Four stops at offsets 0, 0.4, 0.7 and 1 each bind their colour to a resource key, so the
        // diagonal gradient follows the theme.
        foreach (var (key, offset) in new[] { ("ToolGlassHeaderStop0", 0d), ("ToolGlassHeaderStop1", 0.4), ("ToolGlassHeaderStop2", 0.7), ("ToolGlassHeaderStop3", 1d) })
        {
            var stop = new GradientStop { Offset = offset };
            // The observable is requested from the header, so the resource lookup starts from that
            // control once it is in the tree.
            stop.Bind(GradientStop.ColorProperty, header.GetResourceObservable(key));
            gradient.GradientStops.Add(stop);
        }
        header.Background = gradient;

        var icon = new Border
        {
            [Grid.ColumnProperty] = 0,
            Width = 32,
            Height = 32,
            CornerRadius = new CornerRadius(8),
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            [!Border.BorderBrushProperty] = new DynamicResourceExtension("ToolGlassCardBorderBrush"),
            BorderThickness = new Thickness(1),
            Background = GreenGradient(),
            Child = new SelectableTextBlock { Text = "📱", FontSize = 13, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
        };

        // The second line binds to SessionDuration, which stays empty until LoadAsync finds a
        // current device with a login time.
        var titles = new StackPanel
        {
            [Grid.ColumnProperty] = 1,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 0,
            Children =
            {
                new SelectableTextBlock
                {
                    Text = "Active Devices",
                    FontFamily = FontFamily.Default,
                    FontSize = 10,
                    FontWeight = FontWeight.Bold,
                    [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("ToolGlassHeaderTitleBrush")
                },
                new SelectableTextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("SessionDuration"),
                    FontFamily = FontFamily.Default,
                    FontSize = 10,
                    [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("ToolGlassHeaderSubBrush")
                }
            }
        };

        var close = new Button
        {
            [Grid.ColumnProperty] = 2,
            Classes = { "DvCloseBtn" },
            VerticalAlignment = VerticalAlignment.Top,
            Content = new TextBlock
            {
                Text = "✕",
                FontSize = 11,
                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("InfoAccountCloseFgBrush"),
                HorizontalAlignment = HorizontalAlignment.Center
            }
        };
        // Closes the window directly. OnClosed then clears the DataContext.
        close.Click += OnCloseClick;

        header.Child = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Children = { icon, titles, close }
        };
        return header;
    }

    /// <summary>
    /// Lays out, top to bottom: an error bar, the current device, either the other-sessions list or
    /// a notice that there are none, the security section and a closing hint.
    /// </summary>
    private StackPanel BuildBody()
    {
        var body = new StackPanel { Spacing = 0 };

        // Visible only while ErrorMessage is non-empty, so LoadAsync clearing the message at its
        // start hides the bar.
        body.Children.Add(new Border
        {
            Classes = { "DvStatusBar" },
            [!Visual.IsVisibleProperty] = new Binding("ErrorMessage") { Converter = StringConverters.IsNotNullOrEmpty },
            Child = new SelectableTextBlock
            {
                [!TextBlock.TextProperty] = new Binding("ErrorMessage"),
                FontFamily = FontFamily.Default,
                FontSize = 10,
                FontWeight = FontWeight.SemiBold,
                Foreground = Solid(0xFF2E7D32)
            }
        });

        // This card is always shown. With no CurrentDevice the converter yields no items, leaving
        // only the heading.
        body.Children.Add(new Border
        {
            Classes = { "DvSectionCard" },
            Child = new StackPanel
            {
                Spacing = 0,
                Children =
                {
                    new SelectableTextBlock
                    {
                        Text = "📍 This Device",
                        FontFamily = FontFamily.Default,
                        FontSize = 10,
                        FontWeight = FontWeight.Bold,
                        [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("ToolGlassPrimaryTextBrush"),
                        Margin = new Thickness(0, 0, 0, 4)
                    },
                    new ItemsControl
                    {
                        [!ItemsControl.ItemsSourceProperty] = new Binding("CurrentDevice") { Converter = SingleItemConverter },
                        ItemTemplate = new FuncDataTemplate<DeviceSessionDto>((session, _) => BuildCurrentDeviceItem(session))
                    }
                }
            }
        });

        // Visibility follows HasOtherSessions, while the following card binds the negated path, so
        // exactly one of the two is shown.
        body.Children.Add(new Border
        {
            Classes = { "DvSectionCard" },
            [!Visual.IsVisibleProperty] = new Binding("HasOtherSessions"),
            Child = new StackPanel
            {
                Spacing = 0,
                Children =
                {
                    new Grid
                    {
                        // The heading sits in the star column and the count in the Auto column.
                        // The count uses a MultiBinding over OtherSessions.Count only to apply the
                        // format, so 3 sessions give "3 device(s)".
                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                        Margin = new Thickness(0, 0, 0, 4),
                        Children =
                        {
                            new SelectableTextBlock
                            {
                                [Grid.ColumnProperty] = 0,
                                Text = "🔗 Other Sessions",
                                FontFamily = FontFamily.Default,
                                FontSize = 10,
                                FontWeight = FontWeight.Bold,
                                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("ToolGlassPrimaryTextBrush")
                            },
                            new SelectableTextBlock
                            {
                                [Grid.ColumnProperty] = 1,
                                FontFamily = FontFamily.Default,
                                FontSize = 10,
                                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("ToolGlassMutedTextBrush"),
                                VerticalAlignment = VerticalAlignment.Center,
                                [!TextBlock.TextProperty] = new MultiBinding
                                {
                                    StringFormat = "{0} device(s)",
                                    Bindings = { new Binding("OtherSessions.Count") }
                                }
                            }
                        }
                    },
                    new ItemsControl
                    {
                        [!ItemsControl.ItemsSourceProperty] = new Binding("OtherSessions"),
                        ItemTemplate = new FuncDataTemplate<DeviceSessionDto>((session, _) => BuildOtherSessionItem(session))
                    }
                }
            }
        });

        // The ! prefix negates the bound value, so this notice shows whenever HasOtherSessions is
        // false, including before the first load.
        body.Children.Add(new Border
        {
            Classes = { "DvSectionCard" },
            [!Visual.IsVisibleProperty] = new Binding("!HasOtherSessions"),
            Child = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Spacing = 3,
                Margin = new Thickness(0, 4, 0, 4),
                Children =
                {
                    new SelectableTextBlock { Text = "✅", FontSize = 16, HorizontalAlignment = HorizontalAlignment.Center },
                    new SelectableTextBlock
                    {
                        Text = "No Other Sessions",
                        FontFamily = FontFamily.Default,
                        FontSize = 10,
                        FontWeight = FontWeight.Bold,
                        Foreground = Solid(0xFF2E7D32),
                        HorizontalAlignment = HorizontalAlignment.Center
                    },
                    new SelectableTextBlock
                    {
                        Text = "Only this device is logged in.",
                        FontFamily = FontFamily.Default,
                        FontSize = 10,
                        [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("ToolGlassSecondaryTextBrush"),
                        HorizontalAlignment = HorizontalAlignment.Center
                    }
                }
            }
        });

        body.Children.Add(new Border
        {
            Classes = { "DvSectionCard" },
            Child = BuildSecuritySection()
        });

        // A fixed hint line with a faint fixed background, not bound to any view model state.
        body.Children.Add(new Border
        {
            Background = Solid(0x08000000),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8, 4, 8, 4),
            Margin = new Thickness(0, 3, 0, 0),
            Child = new SelectableTextBlock
            {
                FontFamily = FontFamily.Default,
                FontSize = 10,
                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("ToolGlassMutedTextBrush"),
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                Text = "Don't recognize a device? Change your password and terminate all sessions."
            }
        });

        return body;
    }

    /// <summary>
    /// Builds the security card: the terminate-all and change-password buttons, plus a collapsible
    /// password form whose fields, error line and visibility are bound to the view model.
    /// </summary>
    private StackPanel BuildSecuritySection()
    {
        // Hidden when there are no other sessions. It is disabled while IsSubmittingPassword is
        // true, which is the flag the terminate call itself raises, so a second click cannot start
        // another call before the first ends.
        var terminate = new Button
        {
            Classes = { "DvDangerBtn" },
            [!Visual.IsVisibleProperty] = new Binding("HasOtherSessions"),
            [!InputElement.IsEnabledProperty] = new Binding("!IsSubmittingPassword"),
            Content = IconLabel("🚫", "End All Other Sessions")
        };
        terminate.Click += OnTerminateAllClick;

        // Has no bindings; its click handler toggles ShowChangePassword.
        var changePassword = new Button
        {
            Classes = { "DvChangePassBtn" },
            Content = IconLabel("🔑", "Change Password")
        };
        changePassword.Click += OnChangePasswordClick;

        // Disabled while submitting. Its two labels bind to opposite values of
        // IsSubmittingPassword, so exactly one of them shows at a time.
        var save = new Button
        {
            [Grid.ColumnProperty] = 0,
            Classes = { "DvPrimaryBtn" },
            [!InputElement.IsEnabledProperty] = new Binding("!IsSubmittingPassword"),
            Background = GreenGradient(),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 3,
                Children =
                {
                    new TextBlock
                    {
                        Text = "✅ Save",
                        Foreground = Solid(0xFFFFFFFF),
                        FontFamily = FontFamily.Default,
                        FontSize = 10,
                        FontWeight = FontWeight.Bold,
                        [!Visual.IsVisibleProperty] = new Binding("!IsSubmittingPassword")
                    },
                    new SelectableTextBlock
                    {
                        Text = "⏳ ...",
                        Foreground = Solid(0xFFFFFFFF),
                        FontFamily = FontFamily.Default,
                        FontSize = 10,
                        FontWeight = FontWeight.Bold,
                        [!Visual.IsVisibleProperty] = new Binding("IsSubmittingPassword")
                    }
                }
            }
        };
        save.Click += OnSubmitPasswordChange;

        // Sits in column 2 of the "*,8,*" grid, with column 1 as an 8-pixel gap. It stays enabled
        // during a submit and only hides the form and clears the error.
        var cancel = new Button
        {
            [Grid.ColumnProperty] = 2,
            Classes = { "DvPrimaryBtn" },
            Background = Solid(0x20607080),
            Content = new TextBlock
            {
                Text = "Cancel",
                Foreground = Solid(0xFF5A6A80),
                FontFamily = FontFamily.Default,
                FontSize = 10,
                FontWeight = FontWeight.Bold
            }
        };
        cancel.Click += OnCancelPasswordChange;

        // Shown while ShowChangePassword is true. TerminateOtherSessionsAsync also sets that flag
        // on failure, so its message in the error line below becomes visible.
        var passwordPanel = new Border
        {
            [!Visual.IsVisibleProperty] = new Binding("ShowChangePassword"),
            Background = Solid(0xFFF8F9FB),
            CornerRadius = new CornerRadius(7),
            Padding = new Thickness(10, 8, 10, 8),
            Margin = new Thickness(0, 3, 0, 0),
            BorderBrush = Solid(0xFFE0E4EA),
            BorderThickness = new Thickness(1.5),
            Child = new StackPanel
            {
                Spacing = 5,
                Children =
                {
                    new SelectableTextBlock
                    {
                        Text = "🔐 Change Password",
                        FontFamily = FontFamily.Default,
                        FontSize = 10,
                        FontWeight = FontWeight.Bold,
                        [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("ToolGlassPrimaryTextBrush")
                    },
                    new Border
                    {
                        [!Visual.IsVisibleProperty] = new Binding("ChangePasswordError") { Converter = StringConverters.IsNotNullOrEmpty },
                        Background = Solid(0x1AF44336),
                        CornerRadius = new CornerRadius(5),
                        Padding = new Thickness(8, 4, 8, 4),
                        Child = new SelectableTextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("ChangePasswordError"),
                            FontFamily = FontFamily.Default,
                            FontSize = 10,
                            Foreground = Solid(0xFFD32F2F),
                            TextWrapping = TextWrapping.Wrap
                        }
                    },
                    PasswordField("Current Password", "OldPassword", "Current password"),
                    PasswordField("New Password", "NewPassword", "New password (min 6)"),
                    PasswordField("Confirm Password", "ConfirmPassword", "Confirm password"),
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,8,*"),
                        Margin = new Thickness(0, 3, 0, 0),
                        Children = { save, cancel }
                    },
                    new SelectableTextBlock
                    {
                        Text = "⚠️ This will log out all other devices.",
                        FontFamily = FontFamily.Default,
                        FontSize = 10,
                        Foreground = Solid(0xFFB0A060),
                        TextWrapping = TextWrapping.Wrap
                    }
                }
            }
        };

        return new StackPanel
        {
            Spacing = 5,
            Children =
            {
                new SelectableTextBlock
                {
                    Text = "🛡️ Security",
                    FontFamily = FontFamily.Default,
                    FontSize = 10,
                    FontWeight = FontWeight.Bold,
                    [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("ToolGlassPrimaryTextBrush"),
                    Margin = new Thickness(0, 0, 0, 2)
                },
                terminate,
                changePassword,
                passwordPanel
            }
        };
    }

    /// <summary>
    /// Spans both rows starting at row 0 and binds its visibility to IsLoading. It is static
    /// because everything it shows comes from bindings and resources.
    /// </summary>
    private static Border BuildLoadingOverlay() => new()
    {
        [Grid.RowProperty] = 0,
        [Grid.RowSpanProperty] = 2,
        Classes = { "DvLoadingOverlay" },
        [!Visual.IsVisibleProperty] = new Binding("IsLoading"),
        Child = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 4,
            Children =
            {
                new SelectableTextBlock { Text = "📱", FontSize = 20, HorizontalAlignment = HorizontalAlignment.Center },
                new SelectableTextBlock
                {
                    Text = "Loading...",
                    FontSize = 10,
                    FontWeight = FontWeight.SemiBold,
                    [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("ToolGlassPrimaryTextBrush"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    FontFamily = FontFamily.Default
                }
            }
        }
    };

    /// <summary>
    /// Builds a label and a masked box. The box's text binds two-way to the view model property
    /// named by path, so typing updates OldPassword, NewPassword or ConfirmPassword, and clearing
    /// them in the view model empties the boxes.
    /// </summary>
    private static StackPanel PasswordField(string label, string path, string watermark) => new()
    {
        Spacing = 2,
        Children =
        {
            new SelectableTextBlock
            {
                Text = label,
                FontFamily = FontFamily.Default,
                FontSize = 10,
                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("ToolGlassMutedTextBrush")
            },
            new TextBox
            {
                Classes = { "DvPasswordInput" },
                PasswordChar = '●',
                [!TextBox.TextProperty] = new Binding(path) { Mode = BindingMode.TwoWay },
                Watermark = watermark
            }
        }
    };

    /// <summary>
    /// A small icon and text pair used as the content of the two security buttons.
    /// </summary>
    private static StackPanel IconLabel(string icon, string text) => new()
    {
        Orientation = Orientation.Horizontal,
        Spacing = 4,
        Children =
        {
            new TextBlock { Text = icon, FontSize = 10, VerticalAlignment = VerticalAlignment.Center },
            new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center }
        }
    };

    /// <summary>
    /// Returns a new brush on each call; it is used for the header icon and the save button.
    /// </summary>
    private static LinearGradientBrush GreenGradient() => new()
    {
        StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
        EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
        GradientStops =
        {
            new GradientStop(Color.FromUInt32(0xFF43A047), 0),
            new GradientStop(Color.FromUInt32(0xFF2E7D32), 1)
        }
    };

    /// <summary>
    /// Takes a packed ARGB value with alpha in the top byte and makes an immutable brush from it.
    /// </summary>
    private static IBrush Solid(uint argb) => new ImmutableSolidColorBrush(argb);

    private static Setter Set(AvaloniaProperty property, object value) => new(property, value);

    /// <summary>
    /// Wraps the key in a DynamicResourceExtension, so the setter follows later changes to that
    /// resource rather than reading it once.
    /// </summary>
    private static Setter Res(AvaloniaProperty property, string key) => new(property, new DynamicResourceExtension(key));

    /// <summary>
    /// The lambda receives a null starting selector and chains OfType and Class onto it. The
    /// setters are added in the order given.
    /// </summary>
    private static Style StyleFor(Func<Selector?, Selector> selector, params SetterBase[] setters)
    {
        var style = new Style(selector);
        foreach (var setter in setters) style.Setters.Add(setter);
        return style;
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Clearing DataContext detaches the bindings from the view model once the window has
        // closed.
        DataContext = null;
        base.OnClosed(e);
    }

    private void OnCloseClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Close();


    private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only the left button starts a move drag; presses with other buttons are ignored.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) BeginMoveDrag(e);
    }

    private void OnChangePasswordClick(object? sender, RoutedEventArgs e)
    {
        // Clears any earlier error before toggling, so reopening the form starts without a stale
        // message.
        if (DataContext is DevicesViewModel vm) { vm.ChangePasswordError = ""; vm.ShowChangePassword = !vm.ShowChangePassword; }
    }

    /// <summary>
    /// Starts the change from the UI thread without awaiting; view model properties it sets are
    /// raised on the UI thread.
    /// </summary>
    private void OnSubmitPasswordChange(object? sender, RoutedEventArgs e)
    {
        // The returned bool is discarded. The outcome reaches the user through ChangePasswordError
        // and ShowChangePassword.
        if (DataContext is DevicesViewModel vm)
            _ = vm.ChangePasswordAsync();
    }

    private void OnCancelPasswordChange(object? sender, RoutedEventArgs e)
    {
        // Hides the form and its error but leaves the typed password fields as they were.
        if (DataContext is DevicesViewModel vm) { vm.ShowChangePassword = false; vm.ChangePasswordError = ""; }
    }

    private void OnTerminateAllClick(object? sender, RoutedEventArgs e)
    {
        // Starts the call without awaiting and with no confirmation step. The button's binding
        // keeps it disabled until the call completes.
        if (DataContext is DevicesViewModel vm)
            _ = vm.TerminateOtherSessionsAsync();
    }
}
