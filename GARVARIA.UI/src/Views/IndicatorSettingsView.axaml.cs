/*
 * Builds the indicator settings dialog in code: window sizing, shared control styles, then Inputs,
 * Style and Levels tabs and a footer of buttons. All of these tie to the DataContext through
 * bindings to named properties and commands.
 */
namespace GARVARIA.UI.Views;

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
using Avalonia.Platform;
using Avalonia.Styling;
using GARVARIA.UI.ViewModels;

public partial class IndicatorSettingsView : Window
{
    /// <summary>
    /// Binding paths are plain strings, so renaming a view-model property breaks its binding
    /// without a compile error. Each list creates its rows through the static template helpers
    /// below.
    /// </summary>
    private void InitializeComponent()
    {
        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://GARVARIA.UI/Assets/avalonia-logo.ico")));
        this[!TitleProperty] = new Binding("Title");
        Width = 500;
        Height = 600;
        MinWidth = 450;
        MinHeight = 500;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        CanResize = true;
        this[!BackgroundProperty] = new DynamicResourceExtension("FormBackgroundBrush");

        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("FieldLabel"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 11d),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 6)),
            }
        });

        Styles.Add(new Style(x => Selectors.Or(x.OfType<TextBox>().Class("Input"), x.OfType<ComboBox>().Class("Input")))
        {
            Setters =
            {
                new Setter(Layoutable.HeightProperty, 40d),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 8, 12, 8)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
            }
        });

        Styles.Add(new Style(x => x.OfType<NumericUpDown>())
        {
            Setters =
            {
                new Setter(Layoutable.HeightProperty, 40d),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(NumericUpDown.ButtonSpinnerLocationProperty, Location.Right),
                new Setter(NumericUpDown.ShowButtonSpinnerProperty, true),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
            }
        });

        Styles.Add(new Style(x => x.OfType<NumericUpDown>().Template().OfType<ButtonSpinner>().Template().OfType<RepeatButton>())
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(2)),
                new Setter(Layoutable.MinWidthProperty, 24d),
                new Setter(Layoutable.MinHeightProperty, 16d),
            }
        });

        Styles.Add(new Style(x => x.OfType<NumericUpDown>().Template().OfType<ButtonSpinner>().Template().OfType<RepeatButton>().Descendant().OfType<PathIcon>())
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 10d),
                new Setter(Layoutable.HeightProperty, 10d),
            }
        });

        Styles.Add(new Style(x => x.OfType<ComboBox>())
        {
            Setters =
            {
                new Setter(Layoutable.HeightProperty, 40d),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 8, 12, 8)),
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("FormInputBgBrush")),
                new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("FormInputBorderBrush")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
            }
        });

        Styles.Add(new Style(x => x.OfType<CheckBox>())
        {
            Setters =
            {
                new Setter(Layoutable.MarginProperty, new Thickness(0, 4, 0, 4)),
            }
        });

        Styles.Add(new Style(x => x.OfType<Button>().Class("ActionButton"))
        {
            Setters =
            {
                new Setter(Layoutable.HeightProperty, 40d),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
            }
        });

        Styles.Add(new Style(x => x.OfType<Button>().Class("PrimaryButton"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                    GradientStops =
                    {
                        new GradientStop(Color.Parse("#2196F3"), 0),
                        new GradientStop(Color.Parse("#1976D2"), 1),
                    }
                }),
                new Setter(TemplatedControl.ForegroundProperty, Brushes.White),
            }
        });

        Styles.Add(new Style(x => x.OfType<Button>().Class("PrimaryButton").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                    GradientStops =
                    {
                        new GradientStop(Color.Parse("#1E88E5"), 0),
                        new GradientStop(Color.Parse("#1565C0"), 1),
                    }
                }),
            }
        });

        Styles.Add(new Style(x => x.OfType<Button>().Class("SecondaryButton"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("FormInputBgBrush")),
                new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("FormInputBorderBrush")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
            }
        });

        Styles.Add(new Style(x => x.OfType<Button>().Class("SecondaryButton").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("FormBackgroundBrush")),
            }
        });

        var root = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            Margin = new Thickness(20),
        };
        Content = root;

        var tabs = new TabControl();
        Grid.SetRow(tabs, 1);
        root.Children.Add(tabs);

        // Inputs tab
        var noInputsText = new TextBlock
        {
            Text = "No inputs available for this indicator",
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 20, 0, 20),
        };
        noInputsText[!IsVisibleProperty] = new Binding("!HasInputs");
        noInputsText[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("FormLabelBrush");

        var inputsList = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<IndicatorInputViewModel>((_, _) => BuildInputItemTemplate()),
        };
        inputsList[!ItemsControl.ItemsSourceProperty] = new Binding("Inputs");

        var inputsPanel = new StackPanel
        {
            Margin = new Thickness(0, 16, 0, 0),
            MaxWidth = 350,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        inputsPanel.Children.Add(noInputsText);
        inputsPanel.Children.Add(inputsList);

        var inputsTab = new TabItem
        {
            Header = "Inputs",
            Content = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = inputsPanel,
            },
        };
        inputsTab[!IsVisibleProperty] = new Binding("HasInputs");
        tabs.Items.Add(inputsTab);

        // Style tab
        var noStylesText = new TextBlock
        {
            Text = "No style options available for this indicator",
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 20, 0, 20),
        };
        noStylesText[!IsVisibleProperty] = new Binding("!HasStyles");
        noStylesText[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("FormLabelBrush");

        var stylesList = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<IndicatorStyleViewModel>((_, _) => BuildStyleItemTemplate()),
        };
        stylesList[!ItemsControl.ItemsSourceProperty] = new Binding("Styles");

        var stylesPanel = new StackPanel
        {
            Margin = new Thickness(0, 16, 0, 0),
            MaxWidth = 350,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        stylesPanel.Children.Add(noStylesText);
        stylesPanel.Children.Add(stylesList);

        var styleTab = new TabItem
        {
            Header = "Style",
            Content = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = stylesPanel,
            },
        };
        styleTab[!IsVisibleProperty] = new Binding("HasStyles");
        tabs.Items.Add(styleTab);

        // Levels tab
        var levelsHeader = new Grid { Margin = new Thickness(0, 0, 0, 16) };
        levelsHeader.Children.Add(new TextBlock
        {
            Text = "MA Levels",
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        });

        var addLevelButton = new Button
        {
            Content = "+ Add Level",
            Classes = { "ActionButton", "PrimaryButton" },
            Height = 32,
            Padding = new Thickness(16, 0, 16, 0),
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        addLevelButton[!Button.CommandProperty] = new Binding("AddLevelCommand");
        levelsHeader.Children.Add(addLevelButton);

        var noLevelsTitle = new TextBlock
        {
            Text = "No levels defined",
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        noLevelsTitle[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("FormLabelBrush");

        var noLevelsHint = new TextBlock
        {
            Text = "Click 'Add Level' to create additional MA lines",
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        noLevelsHint[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("FormLabelBrush");

        var noLevelsContent = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 8,
        };
        noLevelsContent.Children.Add(noLevelsTitle);
        noLevelsContent.Children.Add(noLevelsHint);

        var noLevelsBorder = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(24),
            Margin = new Thickness(0, 8, 0, 8),
            Child = noLevelsContent,
        };
        noLevelsBorder[!IsVisibleProperty] = new Binding("!HasLevels");
        noLevelsBorder[!Border.BackgroundProperty] = new DynamicResourceExtension("FormInputBgBrush");

        var levelsList = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildLevelItemTemplate()),
        };
        levelsList[!ItemsControl.ItemsSourceProperty] = new Binding("Levels");

        var levelsPanel = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };
        levelsPanel.Children.Add(levelsHeader);
        levelsPanel.Children.Add(noLevelsBorder);
        levelsPanel.Children.Add(levelsList);

        var levelsTab = new TabItem
        {
            Header = "Levels",
            Content = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = levelsPanel,
            },
        };
        levelsTab[!IsVisibleProperty] = new Binding("SupportsLevels");
        tabs.Items.Add(levelsTab);

        // Footer
        var footer = new Grid { Margin = new Thickness(0, 20, 0, 0) };
        Grid.SetRow(footer, 2);
        root.Children.Add(footer);

        var resetButton = new Button
        {
            Content = "Reset to Defaults",
            Classes = { "ActionButton", "SecondaryButton" },
            Padding = new Thickness(20, 0, 20, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        resetButton[!Button.CommandProperty] = new Binding("ResetToDefaultsCommand");
        footer.Children.Add(resetButton);

        var dialogButtons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 12,
        };
        footer.Children.Add(dialogButtons);

        var cancelButton = new Button
        {
            Content = "Cancel",
            Classes = { "ActionButton", "SecondaryButton" },
            Padding = new Thickness(20, 0, 20, 0),
        };
        cancelButton[!Button.CommandProperty] = new Binding("CancelCommand");
        dialogButtons.Children.Add(cancelButton);

        var saveButton = new Button
        {
            Content = "Save",
            Classes = { "ActionButton", "PrimaryButton" },
            Padding = new Thickness(24, 0, 24, 0),
        };
        saveButton[!Button.CommandProperty] = new Binding("SaveCommand");
        dialogButtons.Children.Add(saveButton);
    }

    /// <summary>One input row; the row's DataContext is an IndicatorInputViewModel.</summary>
    private static Control BuildInputItemTemplate() => (Control)InputRowTemplate.Build(null!);

    /// <summary>Style rows have the same shape as input rows (definition, value of each kind).</summary>
    private static Control BuildStyleItemTemplate() => (Control)InputRowTemplate.Build(null!);

    /// <summary>One level card; the row's DataContext is an IndicatorLevelViewModel.</summary>
    private static Control BuildLevelItemTemplate() => BuildIndicatorLineTemplate();
}
