/*
 * Builds the template manager window's whole visual tree in code rather than from markup.
 * InitializeComponent sets borderless, transparent window options and registers class styles
 * through AddStyles. It then assembles a header, toolbar, scrolling template list and status bar
 * into a card, layered between an acrylic backdrop and a glow border. Colours are looked up by
 * resource key, either as dynamic-resource setters in styles or as bindings to resource
 * observables, so they follow theme changes. The named controls are registered in a NameScope and
 * also kept in fields for the rest of the class.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Platform;
using Avalonia.Styling;

namespace GARVARIA.UI.Views.ToolWindow;

public partial class TemplateManagerWindow : Window
{
    /// <summary>
    /// These fields are assigned only at the end of InitializeComponent, so despite the
    /// null-forgiving initializers they hold null until it has run.
    /// </summary>
    private Button SaveTemplateButton = null!;
    private Button LoadTemplateButton = null!;
    private Button ExportTemplateButton = null!;
    private ListBox TemplatesListBox = null!;
    private Control EmptyState = null!;
    private TextBlock StatusText = null!;

    /// <summary>
    /// Styles are added before the tree is built. Each section is created as a local, placed in a
    /// grid row or column, and finally nested into the card, whose rows "Auto,Auto,*,Auto" let only
    /// the scrolling list stretch as the window resizes. The header is the only part given a
    /// pointer-pressed handler, since NoChrome leaves no system title bar. The list builds one
    /// fresh control per item through BuildTemplateItem, ignoring the template's arguments. The
    /// empty-state panel starts hidden. The three layers of Content draw in order: the glow border,
    /// with hit-testing off, sits above the card without taking its clicks. Names are registered
    /// before Complete marks the scope finished.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        Title = "Workspace Templates";
        Width = 540;
        Height = 580;
        MinWidth = 440;
        MinHeight = 400;
        CanResize = true;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SystemDecorations = SystemDecorations.BorderOnly;
        Background = Brushes.Transparent;
        TransparencyLevelHint = new[] { WindowTransparencyLevel.AcrylicBlur };
        ExtendClientAreaToDecorationsHint = true;
        ExtendClientAreaChromeHints = ExtendClientAreaChromeHints.NoChrome;
        Classes.Add("TplWin");
        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://GARVARIA.UI/Assets/avalonia-logo.ico")));

        AddStyles();

        // Acrylic backdrop
        var acrylic = new ExperimentalAcrylicBorder
        {
            IsHitTestVisible = false,
            CornerRadius = new CornerRadius(18),
            Margin = new Thickness(4)
        };
        var acrylicMaterial = new ExperimentalAcrylicMaterial
        {
            BackgroundSource = AcrylicBackgroundSource.Digger,
            TintOpacity = 0.88,
            MaterialOpacity = 0.78
        };
        acrylicMaterial.Bind(ExperimentalAcrylicMaterial.TintColorProperty,
            acrylic.GetResourceObservable("InfoAccountAcrylicTintColor"));
        acrylic.Material = acrylicMaterial;

        // Header
        var badge = new Border
        {
            Width = 40,
            Height = 40,
            CornerRadius = new CornerRadius(12),
            Margin = new Thickness(0, 0, 14, 0),
            VerticalAlignment = VerticalAlignment.Center,
            BorderThickness = new Thickness(1.2),
            Effect = Shadow(0xFF3949AB, 4, 12, 0.35),
            Child = new TextBlock
            {
                Text = "📋",
                FontSize = 18,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        BindResource(badge, Border.BorderBrushProperty, "ToolGlassCardBorderBrush");
        badge.Background = Gradient(badge, RelativePoint.BottomRight,
            ("ToolGlassAccentColor", 0), ("ToolGlassAccentDarkColor", 1));
        Grid.SetColumn(badge, 0);

        var titleStack = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 2,
            Children =
            {
                new TextBlock { Classes = { "TplTitle" }, Text = "Workspace Templates" },
                new TextBlock { Classes = { "TplSub" }, Text = "Save and restore your complete workspace layout" }
            }
        };
        Grid.SetColumn(titleStack, 1);

        var closeGlyph = new TextBlock
        {
            Text = "✕",
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        BindResource(closeGlyph, TextBlock.ForegroundProperty, "InfoAccountCloseFgBrush");
        var closeButton = new Button
        {
            Classes = { "TplXBtn" },
            VerticalAlignment = VerticalAlignment.Top,
            Content = closeGlyph
        };
        closeButton.Click += OnCloseClick;
        Grid.SetColumn(closeButton, 2);

        var header = new Border
        {
            Classes = { "TplHeader" },
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Children = { badge, titleStack, closeButton }
            }
        };
        header.PointerPressed += OnTitleBarPointerPressed;
        header.Background = Gradient(header, RelativePoint.BottomRight,
            ("ToolGlassHeaderStop0", 0), ("ToolGlassHeaderStop1", 0.4),
            ("ToolGlassHeaderStop2", 0.7), ("ToolGlassHeaderStop3", 1));
        Grid.SetRow(header, 0);

        // Toolbar
        var saveButton = new Button
        {
            Name = "SaveTemplateButton",
            Classes = { "TplActionBtn" },
            Content = IconLabel("💾", "Save Template")
        };
        ToolTip.SetTip(saveButton, "Save current workspace as a template");
        saveButton.Background = Gradient(saveButton, RelativePoint.BottomRight,
            ("ToolGlassAccentColor", 0), ("ToolGlassAccentDarkColor", 1));

        var loadButton = new Button
        {
            Name = "LoadTemplateButton",
            Classes = { "TplSecBtn" },
            Content = IconLabel("📂", "Load File")
        };
        ToolTip.SetTip(loadButton, "Load a template from file");

        var exportButton = new Button
        {
            Name = "ExportTemplateButton",
            Classes = { "TplSecBtn" },
            Content = IconLabel("📤", "Export")
        };
        ToolTip.SetTip(exportButton, "Export selected template to a file");

        var toolbar = new Border
        {
            Margin = new Thickness(16, 10, 16, 6),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(10, 8),
            BorderThickness = new Thickness(1),
            Effect = Shadow(0xFF304060, 2, 8, 0.08),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children = { saveButton, loadButton, exportButton }
            }
        };
        BindResource(toolbar, Border.BorderBrushProperty, "ToolGlassInnerCardBorderBrush");
        toolbar.Background = Gradient(toolbar, new RelativePoint(1, 0, RelativeUnit.Relative),
            ("ToolGlassInnerCardStop0", 0), ("ToolGlassInnerCardStop1", 1));
        Grid.SetRow(toolbar, 1);

        // Template list
        var templatesList = new ListBox
        {
            Name = "TemplatesListBox",
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            SelectionMode = SelectionMode.Single,
            Padding = new Thickness(0),
            ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildTemplateItem())
        };

        var emptyTitle = new TextBlock
        {
            Text = "No templates saved yet",
            FontFamily = new FontFamily("Manrope"),
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        BindResource(emptyTitle, TextBlock.ForegroundProperty, "ToolGlassSecondaryTextBrush");

        var emptyHint = new TextBlock
        {
            Text = "Click 'Save Template' to capture your current workspace",
            FontFamily = new FontFamily("Manrope"),
            FontSize = 8.5,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        BindResource(emptyHint, TextBlock.ForegroundProperty, "ToolGlassMutedTextBrush");

        var emptyState = new StackPanel
        {
            Name = "EmptyState",
            Spacing = 5,
            Margin = new Thickness(0, 20),
            IsVisible = false,
            Children = { emptyTitle, emptyHint }
        };

        var scroller = new ScrollViewer
        {
            Padding = new Thickness(16, 6, 16, 10),
            VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = new StackPanel
            {
                Spacing = 0,
                Children =
                {
                    new TextBlock { Classes = { "TplSecTitle" }, Text = "📦 Saved Templates" },
                    templatesList,
                    emptyState
                }
            }
        };
        Grid.SetRow(scroller, 2);

        // Status bar
        var statusText = new TextBlock
        {
            Name = "StatusText",
            Classes = { "TplStatus" },
            Text = "Ready"
        };
        var statusBar = new Border
        {
            Padding = new Thickness(16, 8),
            CornerRadius = new CornerRadius(0, 0, 18, 18),
            Child = statusText
        };
        statusBar.Background = Gradient(statusBar, new RelativePoint(1, 0, RelativeUnit.Relative),
            ("ToolGlassInnerCardStop0", 0), ("ToolGlassInnerCardStop1", 1));
        Grid.SetRow(statusBar, 3);

        var card = new Border
        {
            Classes = { "TplCard" },
            Margin = new Thickness(4),
            Effect = Shadow(0xFF2A3A5C, 16, 48, 0.28),
            Child = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"),
                Children = { header, toolbar, scroller, statusBar }
            }
        };

        var innerGlow = new Border
        {
            Classes = { "TplInnerGlow" },
            Margin = new Thickness(4),
            IsHitTestVisible = false
        };

        Content = new Panel { Children = { acrylic, card, innerGlow } };

        nameScope.Register("SaveTemplateButton", saveButton);
        nameScope.Register("LoadTemplateButton", loadButton);
        nameScope.Register("ExportTemplateButton", exportButton);
        nameScope.Register("TemplatesListBox", templatesList);
        nameScope.Register("EmptyState", emptyState);
        nameScope.Register("StatusText", statusText);
        SaveTemplateButton = saveButton;
        LoadTemplateButton = loadButton;
        ExportTemplateButton = exportButton;
        TemplatesListBox = templatesList;
        EmptyState = emptyState;
        StatusText = statusText;
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Each pseudo-class style is added right after its base style for the same class. While that
    /// pseudo-class is active, its setters override just the properties they name. For example,
    /// TplXBtn:pressed swaps the background and scales the button to 0.92 but keeps its 26 by 26
    /// size.
    /// </summary>
    private void AddStyles()
    {
        // A transparent window background lets the acrylic layer and the rounded card corners show
        // through.
        Styles.Add(StyleFor<Window>("TplWin", null,
            Set(TemplatedControl.BackgroundProperty, Brushes.Transparent)));

        Styles.Add(StyleFor<Border>("TplCard", null,
            SetDynamic(Border.BackgroundProperty, "ToolGlassCardBgBrush"),
            SetDynamic(Border.BorderBrushProperty, "ToolGlassCardBorderBrush"),
            Set(Border.BorderThicknessProperty, new Thickness(1.2)),
            Set(Border.CornerRadiusProperty, new CornerRadius(18)),
            Set(Visual.EffectProperty, Shadow(0xFF2A3A5C, 16, 48, 0.28))));

        // Only the top edge has thickness (1.5), so this draws a highlight along the card's upper
        // curve, using the same 18 radius.
        Styles.Add(StyleFor<Border>("TplInnerGlow", null,
            Set(Border.BackgroundProperty, Brushes.Transparent),
            Set(Border.BorderThicknessProperty, new Thickness(0, 1.5, 0, 0)),
            SetDynamic(Border.BorderBrushProperty, "ToolGlassInnerGlowBrush"),
            Set(Border.CornerRadiusProperty, new CornerRadius(18)),
            Set(InputElement.IsHitTestVisibleProperty, false)));

        // Only the top corners are rounded, matching the card's 18 radius so the header gradient
        // does not spill past it.
        Styles.Add(StyleFor<Border>("TplHeader", null,
            Set(Border.CornerRadiusProperty, new CornerRadius(18, 18, 0, 0)),
            Set(Decorator.PaddingProperty, new Thickness(18, 14))));

        Styles.Add(StyleFor<TextBlock>("TplTitle", null,
            Set(TextBlock.FontFamilyProperty, new FontFamily("Manrope")),
            Set(TextBlock.FontSizeProperty, 11d),
            Set(TextBlock.FontWeightProperty, FontWeight.Bold),
            SetDynamic(TextBlock.ForegroundProperty, "ToolGlassHeaderTitleBrush")));

        Styles.Add(StyleFor<TextBlock>("TplSub", null,
            Set(TextBlock.FontFamilyProperty, new FontFamily("Manrope")),
            Set(TextBlock.FontSizeProperty, 9d),
            SetDynamic(TextBlock.ForegroundProperty, "ToolGlassHeaderSubBrush")));

        // A 26 by 26 size with radius 13 makes the close button a circle.
        Styles.Add(StyleFor<Button>("TplXBtn", null,
            SetDynamic(TemplatedControl.BackgroundProperty, "ToolGlassCloseBgBrush"),
            SetDynamic(TemplatedControl.ForegroundProperty, "ToolGlassCloseFgBrush"),
            Set(Layoutable.WidthProperty, 26d),
            Set(Layoutable.HeightProperty, 26d),
            Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(13)),
            Set(TemplatedControl.PaddingProperty, new Thickness(0)),
            Set(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
            Set(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            Set(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
            Set(TemplatedControl.BorderThicknessProperty, new Thickness(0))));

        Styles.Add(StyleFor<Button>("TplXBtn", ":pointerover",
            SetDynamic(TemplatedControl.BackgroundProperty, "ToolGlassCloseHoverBrush")));

        Styles.Add(StyleFor<Button>("TplXBtn", ":pressed",
            SetDynamic(TemplatedControl.BackgroundProperty, "ToolGlassClosePressedBrush"),
            Set(Visual.RenderTransformProperty, TransformOperations.Parse("scale(0.92)"))));

        // This style sets no base background; the save button supplies its own accent gradient
        // locally.
        Styles.Add(StyleFor<Button>("TplActionBtn", null,
            SetDynamic(TemplatedControl.ForegroundProperty, "ToolGlassPrimaryButtonTextBrush"),
            Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(10)),
            Set(TemplatedControl.PaddingProperty, new Thickness(14, 8)),
            Set(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
            Set(TemplatedControl.FontFamilyProperty, new FontFamily("Manrope")),
            Set(TemplatedControl.FontSizeProperty, 11d),
            Set(TemplatedControl.FontWeightProperty, FontWeight.Bold),
            SetDynamic(TemplatedControl.BorderBrushProperty, "ToolGlassCardBorderBrush"),
            Set(TemplatedControl.BorderThicknessProperty, new Thickness(0, 1, 0, 0))));

        Styles.Add(StyleFor<Button>("TplActionBtn", ":pointerover",
            SetDynamic(TemplatedControl.BackgroundProperty, "ToolGlassPrimaryButtonHoverBgBrush")));

        Styles.Add(StyleFor<Button>("TplActionBtn", ":pressed",
            SetDynamic(TemplatedControl.BackgroundProperty, "ToolGlassPrimaryButtonPressedBgBrush"),
            Set(Visual.RenderTransformProperty, TransformOperations.Parse("scale(0.97)"))));

        Styles.Add(StyleFor<Button>("TplSecBtn", null,
            SetDynamic(TemplatedControl.BackgroundProperty, "ToolGlassFieldBgBrush"),
            SetDynamic(TemplatedControl.ForegroundProperty, "ToolGlassPrimaryTextBrush"),
            Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(10)),
            Set(TemplatedControl.PaddingProperty, new Thickness(14, 8)),
            SetDynamic(TemplatedControl.BorderBrushProperty, "ToolGlassFieldBorderBrush"),
            Set(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
            Set(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
            Set(TemplatedControl.FontFamilyProperty, new FontFamily("Manrope")),
            Set(TemplatedControl.FontSizeProperty, 11d),
            Set(TemplatedControl.FontWeightProperty, FontWeight.SemiBold)));

        Styles.Add(StyleFor<Button>("TplSecBtn", ":pointerover",
            SetDynamic(TemplatedControl.BackgroundProperty, "ToolGlassFieldFocusBgBrush")));

        Styles.Add(StyleFor<Button>("TplSecBtn", ":pressed",
            SetDynamic(TemplatedControl.BackgroundProperty, "ToolGlassFieldFocusBgBrush"),
            Set(Visual.RenderTransformProperty, TransformOperations.Parse("scale(0.97)"))));

        // InitializeComponent gives no control this class. It styles any button carrying TplDelBtn
        // using the alert-validation resource keys.
        Styles.Add(StyleFor<Button>("TplDelBtn", null,
            SetDynamic(TemplatedControl.BackgroundProperty, "CreateAlertValidationBarBrush"),
            SetDynamic(TemplatedControl.ForegroundProperty, "CreateAlertValidationTextBrush"),
            Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
            Set(TemplatedControl.PaddingProperty, new Thickness(8, 4)),
            SetDynamic(TemplatedControl.BorderBrushProperty, "CreateAlertValidationIconBrush"),
            Set(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
            Set(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
            Set(TemplatedControl.FontFamilyProperty, new FontFamily("Manrope")),
            Set(TemplatedControl.FontSizeProperty, 11d),
            Set(TemplatedControl.FontWeightProperty, FontWeight.Bold)));

        Styles.Add(StyleFor<Button>("TplDelBtn", ":pointerover",
            SetDynamic(TemplatedControl.BackgroundProperty, "CreateAlertValidationBarBrush")));

        Styles.Add(StyleFor<Button>("TplDelBtn", ":pressed",
            SetDynamic(TemplatedControl.BackgroundProperty, "CreateAlertValidationBarBrush"),
            Set(Visual.RenderTransformProperty, TransformOperations.Parse("scale(0.95)"))));

        // On hover, the shadow grows from offset 3 and blur 10 at 0.08 opacity to offset 5 and
        // blur 16 at 0.14.
        Styles.Add(StyleFor<Border>("TplItemCard", null,
            SetDynamic(Border.BackgroundProperty, "UserSearchAccountCardBgBrush"),
            SetDynamic(Border.BorderBrushProperty, "UserSearchAccountCardBorderBrush"),
            Set(Border.BorderThicknessProperty, new Thickness(1)),
            Set(Border.CornerRadiusProperty, new CornerRadius(12)),
            Set(Decorator.PaddingProperty, new Thickness(12, 10)),
            Set(Layoutable.MarginProperty, new Thickness(0, 0, 0, 7)),
            Set(Visual.EffectProperty, Shadow(0xFF304060, 3, 10, 0.08))));

        Styles.Add(StyleFor<Border>("TplItemCard", ":pointerover",
            SetDynamic(Border.BackgroundProperty, "UserSearchAccountCardHoverBgBrush"),
            Set(Visual.EffectProperty, Shadow(0xFF304060, 5, 16, 0.14))));

        Styles.Add(StyleFor<TextBlock>("TplSecTitle", null,
            Set(TextBlock.FontFamilyProperty, new FontFamily("Manrope")),
            Set(TextBlock.FontSizeProperty, 11d),
            Set(TextBlock.FontWeightProperty, FontWeight.Bold),
            SetDynamic(TextBlock.ForegroundProperty, "InfoAccountSectionTitleBrush"),
            Set(Layoutable.MarginProperty, new Thickness(0, 6, 0, 8))));

        Styles.Add(StyleFor<Border>("TplSep", null,
            Set(Layoutable.HeightProperty, 1d),
            SetDynamic(Border.BackgroundProperty, "ToolGlassDividerBrush"),
            Set(Layoutable.MarginProperty, new Thickness(0, 8))));

        Styles.Add(StyleFor<TextBlock>("TplStatus", null,
            Set(TextBlock.FontFamilyProperty, new FontFamily("Manrope")),
            Set(TextBlock.FontSizeProperty, 9d),
            Set(TextBlock.FontWeightProperty, FontWeight.Medium),
            SetDynamic(TextBlock.ForegroundProperty, "ToolGlassSecondaryTextBrush"),
            Set(Layoutable.MarginProperty, new Thickness(0, 4, 0, 0))));
    }

    /// <summary>
    /// Builds a class-based style for type T, optionally narrowed by a pseudo-class, and copies the
    /// setters in the order given.
    /// </summary>
    private static Style StyleFor<T>(string className, string? pseudoClass, params SetterBase[] setters)
        where T : StyledElement
    {
        // A name with a leading colon passed to Class matches the pseudo-class, so ("TplXBtn",
        // ":pressed") selects Button.TplXBtn:pressed.
        var style = new Style(x => pseudoClass is null
            ? x.OfType<T>().Class(className)
            : x.OfType<T>().Class(className).Class(pseudoClass));
        foreach (var setter in setters)
            style.Setters.Add(setter);
        return style;
    }

    /// <summary>
    /// Holds a fixed value. Brushes, effects and cursors built here are shared by every control the
    /// style matches.
    /// </summary>
    private static Setter Set(AvaloniaProperty property, object? value) => new(property, value);

    /// <summary>
    /// Resolves the key when the style applies and again whenever the resource changes, such as on
    /// a theme switch.
    /// </summary>
    private static Setter SetDynamic(AvaloniaProperty property, string resourceKey)
        => new(property, new DynamicResourceExtension(resourceKey));

    /// <summary>
    /// The local-value counterpart of SetDynamic: the property follows the resource as seen from
    /// target's position in the tree.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string resourceKey)
        => target.Bind(property, target.GetResourceObservable(resourceKey));

    /// <summary>
    /// Color.FromUInt32 reads the value as ARGB, so the top byte is alpha. Opacity then scales the
    /// whole shadow, and OffsetX stays 0 so shadows fall straight down.
    /// </summary>
    private static DropShadowEffect Shadow(uint color, double offsetY, double blurRadius, double opacity) => new()
    {
        Color = Color.FromUInt32(color),
        OffsetX = 0,
        OffsetY = offsetY,
        BlurRadius = blurRadius,
        Opacity = opacity
    };

    /// <summary>
    /// Always starts at the top-left corner. endPoint BottomRight gives a diagonal, while (1,0)
    /// relative gives a left-to-right sweep. For the header, four stops at 0, 0.4, 0.7 and 1 spread
    /// the colours along that line.
    /// </summary>
    private static LinearGradientBrush Gradient(Control host, RelativePoint endPoint, params (string Key, double Offset)[] stops)
    {
        var brush = new LinearGradientBrush
        {
            StartPoint = RelativePoint.TopLeft,
            EndPoint = endPoint
        };
        foreach (var (key, offset) in stops)
        {
            var stop = new GradientStop { Offset = offset };
            // Each stop's colour is bound through host's resource lookup, so it resolves once host
            // is in the tree and updates when the resource changes.
            stop.Bind(GradientStop.ColorProperty, host.GetResourceObservable(key));
            brush.GradientStops.Add(stop);
        }
        return brush;
    }

    /// <summary>
    /// The label sets no font, so it inherits the button's style font; the icon keeps a fixed size
    /// of 12.
    /// </summary>
    private static StackPanel IconLabel(string icon, string label) => new()
    {
        Orientation = Orientation.Horizontal,
        Spacing = 5,
        Children =
        {
            new TextBlock { Text = icon, FontSize = 12, VerticalAlignment = VerticalAlignment.Center },
            new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center }
        }
    };
}
