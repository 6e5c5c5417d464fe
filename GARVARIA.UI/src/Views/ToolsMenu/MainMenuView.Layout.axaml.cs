/*
 * Builds the main menu bar's visual tree in code. The left side holds a logo button, brand text, a
 * separator and the menu. The right side holds a pulsing AI button and a hidden row of window
 * buttons, all above a two-line bottom edge. Each named element is registered in one NameScope,
 * which is attached to the view and completed last.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Media.Transformation;
using Avalonia.Styling;
using Path = Avalonia.Controls.Shapes.Path;

namespace GARVARIA.UI.Views.ToolsMenu;

public partial class MainMenuView : UserControl
{
    private static readonly FontFamily ManropeFont = new FontFamily("Manrope");
    /// <summary>
    /// A fully transparent brush rather than null, so the controls still receive pointer hits.
    /// </summary>
    private static readonly IBrush TransparentBrush = new ImmutableSolidColorBrush(0x00FFFFFF);

    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        Styles.Add(new Style(x => x.OfType<Menu>().Descendant().OfType<MenuItem>())
        {
            Setters =
            {
                new Setter(TemplatedControl.FontFamilyProperty, ManropeFont),
                new Setter(TemplatedControl.FontSizeProperty, 11d),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.Medium),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 4, 8, 4)),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
            }
        });
        Styles.Add(new Style(x => x.OfType<Menu>().Descendant().OfType<MenuItem>().Class(":pointerover"))
        {
            Setters = { new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x20808080)) }
        });

        // Left side: logo, brand and menu
        var logoImage = new Image
        {
            Name = "ToolbarLogoImage",
            Width = 16,
            Height = 16,
            Stretch = Stretch.Uniform
        };
        logoImage.Bind(Image.SourceProperty, new DynamicResourceExtension("LogoImage"));
        RenderOptions.SetBitmapInterpolationMode(logoImage, BitmapInterpolationMode.HighQuality);
        nameScope.Register("ToolbarLogoImage", logoImage);

        var openTradeButton = new Button
        {
            Name = "OpenTradeBtn",
            Background = TransparentBrush,
            Padding = new Thickness(2),
            BorderThickness = new Thickness(0),
            Cursor = new Cursor(StandardCursorType.Hand),
            Content = logoImage
        };
        nameScope.Register("OpenTradeButton", openTradeButton);
        nameScope.Register("OpenTradeBtn", openTradeButton);

        var logoContainer = new Border
        {
            Name = "ToolbarLogoContainer",
            Width = 22,
            Height = 20,
            Margin = new Thickness(8, 0, 4, 0),
            Background = TransparentBrush,
            CornerRadius = new CornerRadius(3),
            BoxShadow = BoxShadows.Parse("0 1 2 0 #15000000"),
            Child = openTradeButton
        };
        nameScope.Register("ToolbarLogoContainer", logoContainer);

        var brandNameText = new TextBlock
        {
            Name = "BrandNameText",
            FontFamily = ManropeFont,
            FontSize = 11,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center,
            LetterSpacing = -0.3,
            Classes = { "MainMenu3DBrandText" },
            Margin = new Thickness(0, 0, 12, 0)
        };
        nameScope.Register("BrandNameText", brandNameText);

        var brandMenuSeparator = new Border
        {
            Name = "BrandMenuSeparator",
            Width = 1,
            Height = 16,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0),
            Classes = { "MainMenu3DSeparator" }
        };
        nameScope.Register("BrandMenuSeparator", brandMenuSeparator);

        var mainMenu = new Menu
        {
            Name = "MainMenu",
            Background = TransparentBrush,
            VerticalAlignment = VerticalAlignment.Center
        };
        nameScope.Register("MainMenu", mainMenu);
        MainMenu = mainMenu;

        var leftPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { logoContainer, brandNameText, brandMenuSeparator, mainMenu }
        };
        Grid.SetColumn(leftPanel, 0);

        // Right side: AI button and window buttons
        var sparkle = new Canvas
        {
            Width = 16,
            Height = 16,
            Children =
            {
                new Path
                {
                    Data = Geometry.Parse("M8 1.5L9.4 6.6L14.5 8L9.4 9.4L8 14.5L6.6 9.4L1.5 8L6.6 6.6L8 1.5Z"),
                    Fill = new ImmutableSolidColorBrush(0xFFFFFFFF)
                },
                new Path
                {
                    Data = Geometry.Parse("M13 2L13.6 3.6L15.2 4.2L13.6 4.8L13 6.4L12.4 4.8L10.8 4.2L12.4 3.6L13 2Z"),
                    Fill = new ImmutableSolidColorBrush(0xFFE8EFFF)
                }
            }
        };

        var aiPill = new Border
        {
            Name = "AiPill",
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(9, 2, 9, 2),
            BoxShadow = BoxShadows.Parse("0 0 10 2 #883D7DFF"),
            Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.FromUInt32(0xFF5B6FFF), 0),
                    new GradientStop(Color.FromUInt32(0xFF3D7DFF), 0.55),
                    new GradientStop(Color.FromUInt32(0xFF7B5BFF), 1)
                }
            },
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 3,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new Viewbox
                    {
                        Width = 11,
                        Height = 11,
                        VerticalAlignment = VerticalAlignment.Center,
                        Child = sparkle
                    },
                    new TextBlock
                    {
                        Text = "AI",
                        FontFamily = ManropeFont,
                        FontSize = 11,
                        FontWeight = FontWeight.ExtraBold,
                        LetterSpacing = 0.6,
                        Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                        VerticalAlignment = VerticalAlignment.Center,
                        HorizontalAlignment = HorizontalAlignment.Center
                    }
                }
            }
        };
        nameScope.Register("AiPill", aiPill);

        var aiButton = new Button
        {
            Name = "MenuAiButton",
            Background = TransparentBrush,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(6, 3, 6, 3),
            Margin = new Thickness(0, 0, 4, 0),
            Cursor = new Cursor(StandardCursorType.Hand),
            Content = aiPill
        };
        ToolTip.SetTip(aiButton, "AI Chat Assistant");
        aiButton.Click += MenuAiButton_Click;
        nameScope.Register("MenuAiButton", aiButton);

        aiButton.Styles.Add(new Style(x => x.OfType<Button>().Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, TransparentBrush) }
        });
        aiButton.Styles.Add(new Style(x => x.OfType<Button>().Class(":pressed"))
        {
            Setters = { new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("scale(0.96)")) }
        });

        var pulse = new Animation
        {
            Duration = TimeSpan.FromSeconds(1.6),
            IterationCount = IterationCount.Infinite
        };
        pulse.Children.Add(new KeyFrame
        {
            Cue = new Cue(0),
            Setters = { new Setter(Border.BoxShadowProperty, BoxShadows.Parse("0 0 6 0 #553D7DFF")) }
        });
        pulse.Children.Add(new KeyFrame
        {
            Cue = new Cue(0.5),
            Setters = { new Setter(Border.BoxShadowProperty, BoxShadows.Parse("0 0 14 4 #BB5BB7FF")) }
        });
        pulse.Children.Add(new KeyFrame
        {
            Cue = new Cue(1),
            Setters = { new Setter(Border.BoxShadowProperty, BoxShadows.Parse("0 0 6 0 #553D7DFF")) }
        });
        var pillStyle = new Style(x => x.OfType<Button>().Child().OfType<Border>().Name("AiPill"));
        pillStyle.Animations.Add(pulse);
        aiButton.Styles.Add(pillStyle);
        aiButton.Styles.Add(new Style(x => x.OfType<Button>().Class(":pointerover").Child().OfType<Border>().Name("AiPill"))
        {
            Setters = { new Setter(Border.BoxShadowProperty, BoxShadows.Parse("0 0 18 6 #DD7BC4FF")) }
        });

        var minimizeIcon = new Path
        {
            Data = Geometry.Parse("M4,0 L12,0"),
            StrokeThickness = 1.5,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        minimizeIcon.Bind(Shape.StrokeProperty, new DynamicResourceExtension("MdiWindowIconForeground"));
        var minimizeButton = CreateWindowButton(nameScope, "MenuMinimizeButton", "Minimize", "MdiWindowButtonHover", 0x60808080, minimizeIcon);
        minimizeButton.Click += MenuMinimizeButton_Click;

        var restoreIcon = new Path
        {
            Data = Geometry.Parse("M0,3 L7,3 L7,10 L0,10 Z M3,0 L10,0 L10,7 L7,7 L7,3 L3,3 Z"),
            StrokeThickness = 1,
            Fill = TransparentBrush,
            Width = 10,
            Height = 10,
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        restoreIcon.Bind(Shape.StrokeProperty, new DynamicResourceExtension("MdiWindowIconForeground"));
        var restoreButton = CreateWindowButton(nameScope, "MenuRestoreButton", "Restore Down", "MdiWindowButtonHover", 0x60808080, restoreIcon);
        restoreButton.Click += MenuRestoreButton_Click;

        var closeIcon = new Path
        {
            Data = Geometry.Parse("M0,0 L10,10 M10,0 L0,10"),
            StrokeThickness = 1.5,
            Width = 10,
            Height = 10,
            Stretch = Stretch.Uniform
        };
        closeIcon.Bind(Shape.StrokeProperty, new DynamicResourceExtension("MdiWindowIconForeground"));
        var closeButton = CreateWindowButton(nameScope, "MenuCloseButton", "Close", "MdiWindowCloseHover", 0xC0FF0000, closeIcon);
        closeButton.Styles.Add(new Style(x => x.OfType<Button>().Class(":pointerover").Descendant().OfType<Path>())
        {
            Setters = { new Setter(Shape.StrokeProperty, new ImmutableSolidColorBrush(0xFFFFFFFF)) }
        });
        closeButton.Styles.Add(new Style(x => x.OfType<Button>().Class(":pressed").Descendant().OfType<Path>())
        {
            Setters = { new Setter(Shape.StrokeProperty, new ImmutableSolidColorBrush(0xFFFFFFFF)) }
        });
        closeButton.Click += MenuCloseButton_Click;

        var windowControlButtons = new StackPanel
        {
            Name = "WindowControlButtons",
            Orientation = Orientation.Horizontal,
            IsVisible = false,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0),
            Children = { minimizeButton, restoreButton, closeButton }
        };
        nameScope.Register("WindowControlButtons", windowControlButtons);

        var rightPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { aiButton, windowControlButtons }
        };
        Grid.SetColumn(rightPanel, 2);

        var barGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Height = 32,
            Children = { leftPanel, rightPanel }
        };

        var bar = new Border
        {
            Classes = { "MainMenu3DBar" },
            Child = new Border
            {
                Classes = { "MainMenu3DBarInner" },
                Child = barGrid
            }
        };
        Grid.SetRow(bar, 0);

        // Bottom edge: highlight and shadow lines
        var bottomHighlight = new Border
        {
            Height = 1,
            Classes = { "MainMenu3DBottomHighlight" },
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        Grid.SetRow(bottomHighlight, 0);

        var bottomShadow = new Border
        {
            Height = 1,
            Classes = { "MainMenu3DBottomShadow" },
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        Grid.SetRow(bottomShadow, 1);

        var bottomEdge = new Grid
        {
            RowDefinitions = new RowDefinitions("1,1"),
            Children = { bottomHighlight, bottomShadow }
        };
        Grid.SetRow(bottomEdge, 1);

        Content = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            Children = { bar, bottomEdge }
        };

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    private static Button CreateWindowButton(NameScope nameScope, string name, string toolTip, string hoverResource, uint pressedColor, Path icon)
    {
        var button = new Button
        {
            Name = name,
            Width = 32,
            Height = 24,
            Background = TransparentBrush,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            Cursor = new Cursor(StandardCursorType.Hand),
            Content = icon
        };
        ToolTip.SetTip(button, toolTip);

        // The hover color is a dynamic resource, so it follows theme changes.
        button.Styles.Add(new Style(x => x.OfType<Button>().Class(":pointerover"))
        {
            Setters = { new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension(hoverResource)) }
        });
        // The pressed color is fixed per button: translucent gray for minimize and restore, red
        // for close.
        button.Styles.Add(new Style(x => x.OfType<Button>().Class(":pressed"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(pressedColor)),
                new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("scale(0.95)"))
            }
        });

        nameScope.Register(name, button);
        return button;
    }
}
