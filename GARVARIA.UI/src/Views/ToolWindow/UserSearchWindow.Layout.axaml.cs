/*
 * Builds the user search tool window entirely in code. It sets the borderless, transparent window
 * options, adds window-scoped styles keyed by classes whose names start with "Us", and then stacks
 * three layers in the root: an acrylic backdrop, the main card, and a glow overlay. Most brushes
 * come from dynamic resource lookups, so they follow theme resources instead of being fixed.
 * Displayed data comes from bindings on the window's DataContext, such as SearchText, IsLoading,
 * StatusText, FilteredAccounts and the Current* values. The close button, the header drag surface
 * and the search button are wired to handlers on the window instance passed in.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Transformation;
using Avalonia.Platform;
using Avalonia.Styling;
using GARVARIA.UI.ViewModels;

namespace GARVARIA.UI.Views.ToolWindow;

public partial class UserSearchWindow : Window
{
    /// <summary>
    /// Static builder that only assigns properties, styles, content and event handlers on the given
    /// window, so it can run on any instance before display. The service provider is used only to
    /// build each account list item's card.
    /// </summary>
    private static void Populate_UserSearchWindow_Root(IServiceProvider serviceProvider, UserSearchWindow window)
    {
        // Used both as a setter value and through the `[!Property] = Res(...)` indexer. Either way
        // the brush is looked up by key from the control's position in the tree at runtime, and it
        // changes when the resource changes.
        static DynamicResourceExtension Res(string key) => new DynamicResourceExtension(key);

        // The color is a packed ARGB value and OffsetX is always 0, so every shadow here falls
        // straight down. For example, Shadow(0xFF2A3A5C, 16, 48, 0.28) gives a 16 px downward
        // offset, a 48 px blur at 28% opacity, and a new effect object on each call.
        static DropShadowEffect Shadow(uint color, double offsetY, double blurRadius, double opacity) => new DropShadowEffect
        {
            Color = Color.FromUInt32(color),
            OffsetX = 0,
            OffsetY = offsetY,
            BlurRadius = blurRadius,
            Opacity = opacity
        };

        // "$Default" is Avalonia's alias for the application's default font family. This one
        // instance is shared by every style and element that sets a font below.
        var defaultFont = new FontFamily("$Default");
        // Comma-separated fallback list; the first family found on the system is used. Login,
        // balance and equity use it so their characters line up at a fixed width.
        var monoFont = new FontFamily("Consolas,Menlo,monospace");
        // One hand cursor instance shared by the close and search button styles.
        var handCursor = new Cursor(StandardCursorType.Hand);

        // Local function rather than a static one, because it captures defaultFont. It produces
        // the small 6 pt labels placed above each value in the current account card.
        SelectableTextBlock Caption(string text) => new SelectableTextBlock
        {
            Text = text,
            FontFamily = defaultFont,
            FontSize = 6,
            FontWeight = FontWeight.Medium,
            [!TextBlock.ForegroundProperty] = Res("ToolGlassSecondaryTextBrush")
        };

        window.Title = "User Search";
        // The default size is 540×750, and the minimums below keep it from shrinking under 440×400
        // while still resizable.
        window.Width = 540;
        window.Height = 750;
        window.MinWidth = 440;
        window.MinHeight = 400;
        window.CanResize = true;
        // Centers on the owner window. This only has an effect when the window is shown with an
        // owner.
        window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // With only a border, no chrome and the client area extended into the decorations, there
        // is no system title bar. The header below therefore takes over dragging and closing.
        window.SystemDecorations = SystemDecorations.BorderOnly;
        // A transparent background together with the acrylic blur hint lets the platform blur show
        // through outside the rounded card. Only one transparency level is requested.
        window.Background = new ImmutableSolidColorBrush(Colors.Transparent);
        window.TransparencyLevelHint = new[] { WindowTransparencyLevel.AcrylicBlur };
        window.ExtendClientAreaToDecorationsHint = true;
        window.ExtendClientAreaChromeHints = ExtendClientAreaChromeHints.NoChrome;
        // This class is what the first window style below matches on.
        window.Classes.Add("UsrSearchWin");
        // Loads the icon from an embedded avares asset. The stream is opened while the window is
        // being populated.
        window.Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://GARVARIA.UI/Assets/avalonia-logo.ico")));

        // Matches only this window through the class added above. Setting a value through a style
        // has lower precedence than the local Background already assigned.
        window.Styles.Add(new Style(x => x.OfType<Window>().Class("UsrSearchWin"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(Colors.Transparent))
            }
        });
        // Corner radius 18 and the 4 px margins used on the card, the acrylic border and the glow
        // overlay keep all three layers aligned on the same rounded rectangle.
        window.Styles.Add(new Style(x => x.OfType<Border>().Class("UsCard"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Res("ToolGlassCardBgBrush")),
                new Setter(Border.BorderBrushProperty, Res("ToolGlassCardBorderBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1.2)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(18)),
                new Setter(Visual.EffectProperty, Shadow(0xFF2A3A5C, 16, 48, 0.28))
            }
        });
        // Draws only a 1.5 px top edge over a transparent fill. Hit testing is off, so this
        // overlay, which sits above the card, never takes pointer input meant for the controls
        // under it.
        window.Styles.Add(new Style(x => x.OfType<Border>().Class("UsInnerGlow"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(Colors.Transparent)),
                new Setter(Border.BorderThicknessProperty, new Thickness(0, 1.5, 0, 0)),
                new Setter(Border.BorderBrushProperty, Res("ToolGlassInnerGlowBrush")),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(18)),
                new Setter(InputElement.IsHitTestVisibleProperty, false)
            }
        });
        // Only the top corners are rounded, to follow the card's 18 px radius. The square bottom
        // edge meets the search bar row.
        window.Styles.Add(new Style(x => x.OfType<Border>().Class("UsHeader"))
        {
            Setters =
            {
                new Setter(Border.CornerRadiusProperty, new CornerRadius(18, 18, 0, 0)),
                new Setter(Decorator.PaddingProperty, new Thickness(18, 14, 18, 14))
            }
        });
        // Header title text: 11 pt bold, colored by a theme brush.
        window.Styles.Add(new Style(x => x.OfType<SelectableTextBlock>().Class("UsTitle"))
        {
            Setters =
            {
                new Setter(TextBlock.FontFamilyProperty, defaultFont),
                new Setter(TextBlock.FontSizeProperty, 11d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
                new Setter(TextBlock.ForegroundProperty, Res("ToolGlassHeaderTitleBrush"))
            }
        });
        // Header subtitle: 8 pt regular, with its own theme brush so it reads below the title.
        window.Styles.Add(new Style(x => x.OfType<SelectableTextBlock>().Class("UsSub"))
        {
            Setters =
            {
                new Setter(TextBlock.FontFamilyProperty, defaultFont),
                new Setter(TextBlock.FontSizeProperty, 8d),
                new Setter(TextBlock.ForegroundProperty, Res("ToolGlassHeaderSubBrush"))
            }
        });
        // A radius of 13 is half of the 26×26 size, which makes the close button a circle. Zero
        // padding and centered content keep the ✕ glyph in the middle.
        window.Styles.Add(new Style(x => x.OfType<Button>().Class("UsXBtn"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Res("ToolGlassCloseBgBrush")),
                new Setter(TemplatedControl.ForegroundProperty, Res("ToolGlassCloseFgBrush")),
                new Setter(Layoutable.WidthProperty, 26d),
                new Setter(Layoutable.HeightProperty, 26d),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(13)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(InputElement.CursorProperty, handCursor),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0))
            }
        });
        // The pointerover pseudo-class swaps only the background. All other setters from the base
        // close button style still apply.
        window.Styles.Add(new Style(x => x.OfType<Button>().Class("UsXBtn").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Res("ToolGlassCloseHoverBrush"))
            }
        });
        // While pressed, the button scales to 92% around its render origin, Avalonia's default
        // being the center, as click feedback. It returns to full size when the pseudo-class
        // clears.
        window.Styles.Add(new Style(x => x.OfType<Button>().Class("UsXBtn").Class(":pressed"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Res("ToolGlassClosePressedBrush")),
                new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("scale(0.92)"))
            }
        });
        // The left-only radius (10,0,0,10) here and the right-only radius on the search button
        // join into one 10 px pill. The 34 px left padding leaves room for the magnifier glyph
        // laid over the same grid cell.
        window.Styles.Add(new Style(x => x.OfType<TextBox>().Class("UsSearch"))
        {
            Setters =
            {
                new Setter(TemplatedControl.FontFamilyProperty, defaultFont),
                new Setter(TemplatedControl.FontSizeProperty, 11d),
                new Setter(TemplatedControl.BackgroundProperty, Res("ToolGlassFieldBgBrush")),
                new Setter(TemplatedControl.ForegroundProperty, Res("ToolGlassFieldTextBrush")),
                new Setter(TemplatedControl.BorderBrushProperty, Res("ToolGlassFieldBorderBrush")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(10, 0, 0, 10)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(34, 9, 10, 9)),
                new Setter(TextBox.CaretBrushProperty, Res("ToolGlassFieldTextBrush"))
            }
        });
        // Focus changes only the border and fill brushes. Font, padding and radius come from the
        // base search box style.
        window.Styles.Add(new Style(x => x.OfType<TextBox>().Class("UsSearch").Class(":focus"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BorderBrushProperty, Res("ToolGlassFieldFocusBorderBrush")),
                new Setter(TemplatedControl.BackgroundProperty, Res("ToolGlassFieldFocusBgBrush"))
            }
        });
        // Template() reaches into the TextBox's control template to restyle the watermark
        // TextBlock named PART_Watermark. It matches something only when the active theme's
        // template has a TextBlock with that name.
        window.Styles.Add(new Style(x => x.OfType<TextBox>().Class("UsSearch").Template().OfType<TextBlock>().Name("PART_Watermark"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, Res("ToolGlassFieldDimTextBrush"))
            }
        });
        // Right-side half of the search pill. Font settings match the search box at 11 pt so the
        // two halves line up in height.
        window.Styles.Add(new Style(x => x.OfType<Button>().Class("UsSearchBtn"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Res("ToolGlassPrimaryButtonBgBrush")),
                new Setter(TemplatedControl.ForegroundProperty, Res("ToolGlassPrimaryButtonTextBrush")),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(0, 10, 10, 0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(14, 9, 14, 9)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(InputElement.CursorProperty, handCursor),
                new Setter(TemplatedControl.FontFamilyProperty, defaultFont),
                new Setter(TemplatedControl.FontSizeProperty, 11d),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.Bold)
            }
        });
        // Hover background for the search button; the other setters come from the base search
        // button style.
        window.Styles.Add(new Style(x => x.OfType<Button>().Class("UsSearchBtn").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Res("ToolGlassPrimaryButtonHoverBgBrush"))
            }
        });
        // Pressed feedback uses a smaller scale (97%) than the close button, since this button is
        // much wider.
        window.Styles.Add(new Style(x => x.OfType<Button>().Class("UsSearchBtn").Class(":pressed"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Res("ToolGlassPrimaryButtonPressedBgBrush")),
                new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("scale(0.97)"))
            }
        });
        // The bottom margin of 7 spaces the stacked cards in the account list. The hover style
        // below raises the shadow from (offset 3, blur 10, 8%) to (5, 16, 14%), so a card seems to
        // lift under the pointer.
        window.Styles.Add(new Style(x => x.OfType<Border>().Class("UsAccCard"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Res("UserSearchAccountCardBgBrush")),
                new Setter(Border.BorderBrushProperty, Res("UserSearchAccountCardBorderBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(12)),
                new Setter(Decorator.PaddingProperty, new Thickness(12, 10, 12, 10)),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 7)),
                new Setter(Visual.EffectProperty, Shadow(0xFF304060, 3, 10, 0.08))
            }
        });
        // Changes only the background and shadow on hover, so the card's size and spacing stay the
        // same.
        window.Styles.Add(new Style(x => x.OfType<Border>().Class("UsAccCard").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Res("UserSearchAccountCardHoverBgBrush")),
                new Setter(Visual.EffectProperty, Shadow(0xFF304060, 5, 16, 0.14))
            }
        });
        // Keeps the same padding, margin and corner radius as the normal account card, so
        // switching an element between the two classes moves its content by at most the extra half
        // pixel of border. A green shadow and a 1.5 px border mark the active account.
        window.Styles.Add(new Style(x => x.OfType<Border>().Class("UsAccActive"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Res("UserSearchActiveAccountBgBrush")),
                new Setter(Border.BorderBrushProperty, Res("UserSearchActiveAccountBorderBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1.5)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(12)),
                new Setter(Decorator.PaddingProperty, new Thickness(12, 10, 12, 10)),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 7)),
                new Setter(Visual.EffectProperty, Shadow(0xFF2E7D32, 4, 14, 0.12))
            }
        });
        // Section heading. Its 6 px top and 8 px bottom margins separate the "Current Account" and
        // "All Accessible Accounts" blocks.
        window.Styles.Add(new Style(x => x.OfType<SelectableTextBlock>().Class("UsSecTitle"))
        {
            Setters =
            {
                new Setter(TextBlock.FontFamilyProperty, defaultFont),
                new Setter(TextBlock.FontSizeProperty, 9.5),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
                new Setter(TextBlock.ForegroundProperty, Res("InfoAccountSectionTitleBrush")),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 6, 0, 8))
            }
        });
        // A Border with height 1 and a background but no child draws a horizontal divider line,
        // with 8 px of space above and below.
        window.Styles.Add(new Style(x => x.OfType<Border>().Class("UsSep"))
        {
            Setters =
            {
                new Setter(Layoutable.HeightProperty, 1d),
                new Setter(Border.BackgroundProperty, Res("ToolGlassDividerBrush")),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 8, 0, 8))
            }
        });
        // Small centered status line. It is used both in the loading panel and above the account
        // list.
        window.Styles.Add(new Style(x => x.OfType<SelectableTextBlock>().Class("UsStatus"))
        {
            Setters =
            {
                new Setter(TextBlock.FontFamilyProperty, defaultFont),
                new Setter(TextBlock.FontSizeProperty, 7.5),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Medium),
                new Setter(TextBlock.ForegroundProperty, Res("ToolGlassSecondaryTextBrush")),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 4, 0, 0))
            }
        });
        // Larger 11 pt semibold centered text for the loading message.
        window.Styles.Add(new Style(x => x.OfType<SelectableTextBlock>().Class("UsLoading"))
        {
            Setters =
            {
                new Setter(TextBlock.FontFamilyProperty, defaultFont),
                new Setter(TextBlock.FontSizeProperty, 11d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TextBlock.ForegroundProperty, Res("ToolGlassPrimaryTextBrush")),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center)
            }
        });

        // Digger draws the content behind the window through the material. Tint opacity 0.88 and
        // material opacity 0.78 set how strongly the tint covers that blur.
        var acrylicMaterial = new ExperimentalAcrylicMaterial
        {
            BackgroundSource = AcrylicBackgroundSource.Digger,
            TintOpacity = 0.88,
            MaterialOpacity = 0.78
        };
        // Not hit-testable, so the backdrop never receives pointer input. The 4 px margin and
        // radius 18 match the card.
        var acrylicBorder = new ExperimentalAcrylicBorder
        {
            IsHitTestVisible = false,
            CornerRadius = new CornerRadius(18),
            Margin = new Thickness(4),
            Material = acrylicMaterial
        };
        // The material cannot hold a DynamicResource itself, so its tint is bound to a resource
        // observable taken from the acrylic border. The tint then follows the
        // "InfoAccountAcrylicTintColor" resource as the border sees it in the tree.
        acrylicMaterial.Bind(ExperimentalAcrylicMaterial.TintColorProperty, acrylicBorder.GetResourceObservable("InfoAccountAcrylicTintColor"));

        // Sits in the header grid's right-hand Auto column. The glyph's own foreground binding is
        // set locally on the text block, so it decides the glyph's color over the Foreground from
        // the button style.
        var closeButton = new Button
        {
            [Grid.ColumnProperty] = 2,
            Classes = { "UsXBtn" },
            VerticalAlignment = VerticalAlignment.Top,
            Content = new SelectableTextBlock
            {
                Text = "✕",
                FontSize = 11,
                [!TextBlock.ForegroundProperty] = Res("InfoAccountCloseFgBrush"),
                HorizontalAlignment = HorizontalAlignment.Center
            }
        };
        // Closing is routed through the window's click handler.
        closeButton.Click += window.OnCloseClick;

        // A three-column header: Auto for the icon tile, star for the title stack, and Auto for
        // the close button. Its background comes from a resource while the corners and padding
        // come from the header style.
        var header = new Border
        {
            [Grid.RowProperty] = 0,
            Classes = { "UsHeader" },
            [!Border.BackgroundProperty] = Res("InfoAccountHeaderBrush"),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Children =
                {
                    new Border
                    {
                        // A 40×40 icon tile with a gradient fill and a blue-tinted shadow. The 14
                        // px right margin separates it from the title text.
                        [Grid.ColumnProperty] = 0,
                        Width = 40,
                        Height = 40,
                        CornerRadius = new CornerRadius(12),
                        Margin = new Thickness(0, 0, 14, 0),
                        VerticalAlignment = VerticalAlignment.Center,
                        [!Border.BorderBrushProperty] = Res("ToolGlassCardBorderBrush"),
                        BorderThickness = new Thickness(1.2),
                        [!Border.BackgroundProperty] = Res("ChartOptionsAccentGradientBrush"),
                        Effect = Shadow(0xFF3949AB, 4, 12, 0.35),
                        Child = new SelectableTextBlock
                        {
                            Text = "🔍",
                            FontSize = 17,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center
                        }
                    },
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 1,
                        VerticalAlignment = VerticalAlignment.Center,
                        Spacing = 2,
                        Children =
                        {
                            new SelectableTextBlock { Classes = { "UsTitle" }, Text = "User Account Search" },
                            new SelectableTextBlock { Classes = { "UsSub" }, Text = "Search and view all your group accounts" }
                        }
                    },
                    closeButton
                }
            }
        };
        // With no system title bar, pointer presses on the header go to the window's title bar
        // handler. A Button marks its own pointer press as handled, so presses on the close button
        // do not bubble up to this handler.
        header.AddHandler(InputElement.PointerPressedEvent, window.OnTitleBarPointerPressed);

        // Placed in the Auto column to the right of the search field. Its content is a glyph and a
        // label laid out horizontally with 5 px spacing.
        var searchButton = new Button
        {
            [Grid.ColumnProperty] = 1,
            Classes = { "UsSearchBtn" },
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5,
                Children =
                {
                    new SelectableTextBlock { Text = "🔎", FontSize = 11, VerticalAlignment = VerticalAlignment.Center },
                    new SelectableTextBlock { Text = "Search", VerticalAlignment = VerticalAlignment.Center }
                }
            }
        };
        // The search runs from the window's click handler.
        searchButton.Click += window.OnSearchClick;

        // Row 1 of the card grid. The shadow and the 10 px radius sit on this wrapper, so the text
        // box and button look like one rounded control.
        var searchBar = new Border
        {
            [Grid.RowProperty] = 1,
            Margin = new Thickness(16, 10, 16, 6),
            CornerRadius = new CornerRadius(10),
            Effect = Shadow(0xFF304060, 2, 8, 0.1),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Children =
                {
                    new Grid
                    {
                        // The text box and the magnifier glyph share this single cell. The glyph
                        // is left-aligned at a 10 px margin inside the text box's 34 px left
                        // padding, and it is not hit-testable, so clicks on it still reach the
                        // text box.
                        [Grid.ColumnProperty] = 0,
                        Children =
                        {
                            new TextBox
                            {
                                // TextBox.Text binds two-way by default, so SearchText on the
                                // DataContext follows what is typed.
                                Classes = { "UsSearch" },
                                [!TextBox.TextProperty] = new Binding("SearchText"),
                                Watermark = "Search by ID, name, group, server..."
                            },
                            new SelectableTextBlock
                            {
                                Text = "🔍",
                                FontSize = 11,
                                [!TextBlock.ForegroundProperty] = Res("ToolGlassMutedTextBrush"),
                                Margin = new Thickness(10, 0, 0, 0),
                                VerticalAlignment = VerticalAlignment.Center,
                                HorizontalAlignment = HorizontalAlignment.Left,
                                IsHitTestVisible = false
                            }
                        }
                    },
                    searchButton
                }
            }
        };

        // A 4-row by 2-column grid. Row 0 holds the name and type badge across both columns, row 1
        // holds login and server, row 2 holds balance and equity, and row 3 holds the group across
        // both columns. Balance and equity use fixed green and blue brushes, so they do not change
        // with theme resources.
        var currentAccountCard = new Border
        {
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(16, 14, 16, 14),
            Margin = new Thickness(0, 0, 0, 8),
            [!Border.BorderBrushProperty] = Res("UserSearchCurrentCardBorderBrush"),
            BorderThickness = new Thickness(1),
            [!Border.BackgroundProperty] = Res("UserSearchCurrentCardBgBrush"),
            Effect = Shadow(0xFF3A5C8C, 6, 18, 0.16),
            Child = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
                ColumnDefinitions = new ColumnDefinitions("*,*"),
                Children =
                {
                    new StackPanel
                    {
                        // Spans both columns so a long account name is not limited to half the
                        // card width.
                        [Grid.RowProperty] = 0,
                        [Grid.ColumnSpanProperty] = 2,
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Margin = new Thickness(0, 0, 0, 10),
                        Children =
                        {
                            new SelectableTextBlock
                            {
                                // CurrentAccountName is resolved against the window's DataContext,
                                // like the other Current* bindings in this card.
                                [!TextBlock.TextProperty] = new Binding("CurrentAccountName"),
                                FontFamily = defaultFont,
                                FontSize = 11,
                                FontWeight = FontWeight.Bold,
                                [!TextBlock.ForegroundProperty] = Res("ToolGlassPrimaryTextBrush"),
                                VerticalAlignment = VerticalAlignment.Center
                            },
                            new Border
                            {
                                CornerRadius = new CornerRadius(5),
                                Padding = new Thickness(8, 3, 8, 3),
                                VerticalAlignment = VerticalAlignment.Center,
                                [!Border.BackgroundProperty] = Res("InfoAccountDeviceButtonBgBrush"),
                                Child = new SelectableTextBlock
                                {
                                    [!TextBlock.TextProperty] = new Binding("CurrentAccountType"),
                                    FontFamily = defaultFont,
                                    FontSize = 7,
                                    FontWeight = FontWeight.Bold,
                                    [!TextBlock.ForegroundProperty] = Res("InfoAccountDeviceButtonTitleBrush")
                                }
                            }
                        }
                    },
                    new StackPanel
                    {
                        [Grid.RowProperty] = 1,
                        [Grid.ColumnProperty] = 0,
                        Spacing = 2,
                        Margin = new Thickness(0, 0, 0, 8),
                        Children =
                        {
                            Caption("LOGIN"),
                            new SelectableTextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("CurrentLogin"),
                                FontFamily = monoFont,
                                FontSize = 11,
                                FontWeight = FontWeight.Bold,
                                [!TextBlock.ForegroundProperty] = Res("ToolGlassPrimaryTextBrush")
                            }
                        }
                    },
                    new StackPanel
                    {
                        [Grid.RowProperty] = 1,
                        [Grid.ColumnProperty] = 1,
                        Spacing = 2,
                        Margin = new Thickness(0, 0, 0, 8),
                        Children =
                        {
                            Caption("SERVER"),
                            new SelectableTextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("CurrentServer"),
                                FontFamily = defaultFont,
                                FontSize = 9.5,
                                FontWeight = FontWeight.SemiBold,
                                [!TextBlock.ForegroundProperty] = Res("ToolGlassPrimaryTextBrush")
                            }
                        }
                    },
                    new StackPanel
                    {
                        [Grid.RowProperty] = 2,
                        [Grid.ColumnProperty] = 0,
                        Spacing = 2,
                        Margin = new Thickness(0, 0, 0, 6),
                        Children =
                        {
                            Caption("BALANCE"),
                            new SelectableTextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("CurrentBalance"),
                                FontFamily = monoFont,
                                FontSize = 11,
                                FontWeight = FontWeight.Bold,
                                Foreground = new ImmutableSolidColorBrush(0xFF2E7D32)
                            }
                        }
                    },
                    new StackPanel
                    {
                        [Grid.RowProperty] = 2,
                        [Grid.ColumnProperty] = 1,
                        Spacing = 2,
                        Margin = new Thickness(0, 0, 0, 6),
                        Children =
                        {
                            Caption("EQUITY"),
                            new SelectableTextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("CurrentEquity"),
                                FontFamily = monoFont,
                                FontSize = 11,
                                FontWeight = FontWeight.Bold,
                                Foreground = new ImmutableSolidColorBrush(0xFF1565C0)
                            }
                        }
                    },
                    new StackPanel
                    {
                        [Grid.RowProperty] = 3,
                        [Grid.ColumnSpanProperty] = 2,
                        Spacing = 2,
                        Children =
                        {
                            Caption("GROUP"),
                            new SelectableTextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("CurrentGroup"),
                                FontFamily = defaultFont,
                                FontSize = 9,
                                FontWeight = FontWeight.SemiBold,
                                [!TextBlock.ForegroundProperty] = Res("ToolGlassPrimaryTextBrush")
                            }
                        }
                    }
                }
            }
        };

        // One card is built per item of FilteredAccounts by calling AccountCardTemplate.Build with
        // the service provider. The template ignores the item and scope arguments, and each card's
        // bindings resolve against the item the ItemsControl assigns as its DataContext.
        // FuncDataTemplate<AccountItemViewModel> matches only items of that type.
        var accountList = new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("FilteredAccounts"),
            Margin = new Thickness(0, 0, 0, 70),
            ItemTemplate = new FuncDataTemplate<AccountItemViewModel>((_, _) => (Control)AccountCardTemplate.Build(serviceProvider))
        };

        // Row 2 of the card grid fills the remaining height. A hidden vertical bar still allows
        // scrolling but draws no scrollbar. Disabling horizontal scrolling limits content to the
        // viewport width.
        var scrollViewer = new ScrollViewer
        {
            [Grid.RowProperty] = 2,
            Padding = new Thickness(16, 6, 16, 40),
            VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = new StackPanel
            {
                Spacing = 0,
                Children =
                {
                    new StackPanel
                    {
                        // This loading panel shows while IsLoading is true. The next panel binds
                        // "!IsLoading", so exactly one of the two is visible at any time, and
                        // StatusText appears in both.
                        [!Visual.IsVisibleProperty] = new Binding("IsLoading"),
                        Spacing = 8,
                        Margin = new Thickness(0, 24, 0, 24),
                        Children =
                        {
                            new SelectableTextBlock { Classes = { "UsLoading" }, Text = "⏳ Loading accounts..." },
                            new SelectableTextBlock
                            {
                                Classes = { "UsStatus" },
                                [!TextBlock.TextProperty] = new Binding("StatusText")
                            }
                        }
                    },
                    new StackPanel
                    {
                        [!Visual.IsVisibleProperty] = new Binding("!IsLoading"),
                        Children =
                        {
                            new SelectableTextBlock { Classes = { "UsSecTitle" }, Text = "👤 Current Account" },
                            currentAccountCard,
                            new Border { Classes = { "UsSep" } },
                            new SelectableTextBlock { Classes = { "UsSecTitle" }, Text = "📋 All Accessible Accounts" },
                            new SelectableTextBlock
                            {
                                Classes = { "UsStatus" },
                                [!TextBlock.TextProperty] = new Binding("StatusText"),
                                Margin = new Thickness(0, 0, 0, 8)
                            },
                            accountList,
                            new StackPanel
                            {
                                [!Visual.IsVisibleProperty] = new Binding("!FilteredAccounts.Count"),
                                Spacing = 5,
                                Margin = new Thickness(0, 14, 0, 14),
                                Children =
                                {
                                    new SelectableTextBlock
                                    {
                                        // This empty-state panel binds "!FilteredAccounts.Count",
                                        // and Avalonia's negation treats a count of 0 as false. So
                                        // it shows only when the list is empty, for example after
                                        // a search matches nothing.
                                        Text = "No accounts found",
                                        FontFamily = defaultFont,
                                        FontSize = 11,
                                        FontWeight = FontWeight.SemiBold,
                                        [!TextBlock.ForegroundProperty] = Res("ToolGlassSecondaryTextBrush"),
                                        HorizontalAlignment = HorizontalAlignment.Center
                                    },
                                    new SelectableTextBlock
                                    {
                                        Text = "Try a different search term",
                                        FontFamily = defaultFont,
                                        FontSize = 7.5,
                                        [!TextBlock.ForegroundProperty] = Res("ToolGlassMutedTextBrush"),
                                        HorizontalAlignment = HorizontalAlignment.Center
                                    }
                                }
                            }
                        }
                    }
                }
            }
        };

        // The grid rows are Auto, Auto and star: the header and search bar take their natural
        // heights and the scroll area takes the rest. With window height 750, for example, the
        // list gets whatever is left after the 4 px margins and those two rows.
        var card = new Border
        {
            Classes = { "UsCard" },
            Margin = new Thickness(4),
            Effect = Shadow(0xFF2A3A5C, 16, 48, 0.28),
            Child = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,*"),
                Children =
                {
                    header,
                    searchBar,
                    scrollViewer
                }
            }
        };

        // A Panel draws later children on top. The acrylic backdrop is at the back, the card is in
        // the middle, and the glow overlay is in front. The overlay and backdrop are not
        // hit-testable, so all input reaches the card.
        window.Content = new Panel
        {
            Children =
            {
                acrylicBorder,
                card,
                new Border
                {
                    Classes = { "UsInnerGlow" },
                    Margin = new Thickness(4),
                    IsHitTestVisible = false
                }
            }
        };
    }
}
