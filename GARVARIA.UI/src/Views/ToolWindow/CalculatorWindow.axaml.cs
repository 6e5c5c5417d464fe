/*
 * Builds a borderless, translucent calculator window entirely in code: window settings, a set of
 * class-based styles, and a layered visual tree. InitializeComponent sets the window chrome,
 * registers the styles through AddStyles, then assigns the tree from BuildContent. That tree
 * stacks an acrylic backdrop, a card holding header, display, memory row and keypad, and a glow
 * border that ignores input. Keys and display text carry only bindings: commands, parameters and
 * text bind by path to the window's DataContext, and colors come from dynamic resource keys so
 * they follow theme changes. The header serves as the drag area and holds the close button, in
 * place of the hidden system title bar.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Platform;
using Avalonia.Styling;

namespace GARVARIA.UI.Views.ToolWindow
{
    public partial class CalculatorWindow : Window
    {
        /// <summary>
        /// Font family names used across styles and text blocks. MonospaceFont is a comma-separated
        /// fallback list, so the first family installed on the platform is the one used.
        /// </summary>
        private const string ManropeFont = "Manrope";
        private const string MonospaceFont = "Consolas,Menlo,monospace";

        /// <summary>
        /// The whole UI is built in code by InitializeComponent below.
        /// </summary>
        public CalculatorWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// System decorations are reduced to a border with no chrome, the background is
        /// transparent, and acrylic blur is requested. The window therefore has no native title
        /// bar, so moving and closing are handled by the header built later. Styles are registered
        /// on the window before the content tree is assigned.
        /// </summary>
        private void InitializeComponent()
        {
            Title = "Calculator";
            Width = 340;
            Height = 520;
            MinWidth = 300;
            MinHeight = 460;
            CanResize = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            SystemDecorations = SystemDecorations.BorderOnly;
            Background = Brushes.Transparent;
            TransparencyLevelHint = new[] { WindowTransparencyLevel.AcrylicBlur };
            ExtendClientAreaToDecorationsHint = true;
            ExtendClientAreaChromeHints = ExtendClientAreaChromeHints.NoChrome;
            Classes.Add("CalcWin");
            Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://GARVARIA.UI/Assets/avalonia-logo.ico")));

            AddStyles();
            Content = BuildContent();
        }

        /// <summary>
        /// Registers styles on the window so they match any descendant by type and class. Each
        /// button class gets a base style, then a :pointerover variant, then a :pressed variant.
        /// When several styles match, later ones in the collection win, so the pressed look
        /// overrides the hover look while both states hold. Colors go through ResourceSetter so
        /// they resolve per control and update with theme changes.
        /// </summary>
        private void AddStyles()
        {
            // Matches the window itself through the CalcWin class added in InitializeComponent.
            Styles.Add(CreateStyle(x => x.OfType<Window>().Class("CalcWin"),
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent)));

            // Card style. CreateShadow gives it a shadow 12 px down with 40 px blur at 26%
            // opacity, colored from the ChartOptionsCardShadowColor resource.
            Styles.Add(CreateStyle(x => x.OfType<Border>().Class("CCard"),
                ResourceSetter(Border.BackgroundProperty, "CalculatorCardBgBrush"),
                ResourceSetter(Border.BorderBrushProperty, "CalculatorCardBorderBrush"),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(16)),
                new Setter(Visual.EffectProperty, CreateShadow("ChartOptionsCardShadowColor", 12, 40, 0.26))));

            // Draws only a 1.5 px top edge over the card, with the same 16 px radius. It ignores
            // hit testing so clicks pass through to the card beneath.
            Styles.Add(CreateStyle(x => x.OfType<Border>().Class("CInnerGlow"),
                new Setter(Border.BackgroundProperty, Brushes.Transparent),
                new Setter(Border.BorderThicknessProperty, new Thickness(0, 1.5, 0, 0)),
                ResourceSetter(Border.BorderBrushProperty, "CalculatorInnerGlowBrush"),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(16)),
                new Setter(InputElement.IsHitTestVisibleProperty, false)));

            // Close button: a 24x24 box with a 12 px corner radius renders as a circle, and its
            // content is centered with no padding.
            Styles.Add(CreateStyle(x => x.OfType<Button>().Class("CXBtn"),
                ResourceSetter(TemplatedControl.BackgroundProperty, "ChartOptionsCloseBgBrush"),
                new Setter(Layoutable.WidthProperty, 24d),
                new Setter(Layoutable.HeightProperty, 24d),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(12)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0))));

            Styles.Add(CreateStyle(x => x.OfType<Button>().Class("CXBtn").Class(":pointerover"),
                ResourceSetter(TemplatedControl.BackgroundProperty, "ChartOptionsCloseHoverBgBrush")));

            // The pressed state shrinks the close button to 92% through a render transform, which
            // changes only drawing, not layout.
            Styles.Add(CreateStyle(x => x.OfType<Button>().Class("CXBtn").Class(":pressed"),
                ResourceSetter(TemplatedControl.BackgroundProperty, "ChartOptionsClosePressedBgBrush"),
                new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("scale(0.92)"))));

            // Number keys. The FontSize here is overridden on individual keys by WithFontSize,
            // because a value set on the control outranks a style setter.
            Styles.Add(CreateStyle(x => x.OfType<Button>().Class("CBtn"),
                new Setter(TemplatedControl.FontFamilyProperty, new FontFamily(ManropeFont)),
                new Setter(TemplatedControl.FontSizeProperty, 17d),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                ResourceSetter(TemplatedControl.ForegroundProperty, "CalculatorNumberTextBrush"),
                ResourceSetter(TemplatedControl.BackgroundProperty, "CalculatorNumberBgBrush"),
                ResourceSetter(TemplatedControl.BorderBrushProperty, "CalculatorNumberBorderBrush"),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0.8)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(12)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand))));

            Styles.Add(CreateStyle(x => x.OfType<Button>().Class("CBtn").Class(":pointerover"),
                ResourceSetter(TemplatedControl.BackgroundProperty, "CalculatorNumberHoverBgBrush")));

            Styles.Add(CreateStyle(x => x.OfType<Button>().Class("CBtn").Class(":pressed"),
                ResourceSetter(TemplatedControl.BackgroundProperty, "CalculatorNumberPressedBgBrush"),
                new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("scale(0.96)"))));

            // Operator keys have no Background setter because CreateOperatorKey binds the
            // background directly on each button, and that local binding would outrank any style
            // value. The hover and pressed states therefore change the border brush and shadow
            // instead.
            Styles.Add(CreateStyle(x => x.OfType<Button>().Class("CBtnOp"),
                new Setter(TemplatedControl.FontFamilyProperty, new FontFamily(ManropeFont)),
                new Setter(TemplatedControl.FontSizeProperty, 19d),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.Bold),
                ResourceSetter(TemplatedControl.ForegroundProperty, "CalculatorOperatorTextBrush"),
                ResourceSetter(TemplatedControl.BorderBrushProperty, "CalculatorOperatorBorderBrush"),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0.8)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(12)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                new Setter(Visual.EffectProperty, CreateShadow("CalculatorOperatorShadowColor", 3, 10, 0.35))));

            // Hover deepens the operator shadow: offset 3 to 4, blur 10 to 14, opacity 0.35 to
            // 0.45. The pressed style below flattens it to 1, 6 and 0.25 and scales the key to
            // 95%.
            Styles.Add(CreateStyle(x => x.OfType<Button>().Class("CBtnOp").Class(":pointerover"),
                ResourceSetter(TemplatedControl.BorderBrushProperty, "CalculatorOperatorHoverBorderBrush"),
                new Setter(Visual.EffectProperty, CreateShadow("CalculatorOperatorShadowColor", 4, 14, 0.45))));

            Styles.Add(CreateStyle(x => x.OfType<Button>().Class("CBtnOp").Class(":pressed"),
                ResourceSetter(TemplatedControl.BorderBrushProperty, "CalculatorOperatorPressedBorderBrush"),
                new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("scale(0.95)")),
                new Setter(Visual.EffectProperty, CreateShadow("CalculatorOperatorShadowColor", 1, 6, 0.25))));

            // Function keys (x², √x, 1/x, %, CE, C, ⌫, ±) at 13 pt. Several of them are enlarged
            // one by one through WithFontSize in BuildKeypad.
            Styles.Add(CreateStyle(x => x.OfType<Button>().Class("CBtnFn"),
                new Setter(TemplatedControl.FontFamilyProperty, new FontFamily(ManropeFont)),
                new Setter(TemplatedControl.FontSizeProperty, 13d),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.Bold),
                ResourceSetter(TemplatedControl.ForegroundProperty, "CalculatorFunctionTextBrush"),
                ResourceSetter(TemplatedControl.BackgroundProperty, "CalculatorFunctionBgBrush"),
                ResourceSetter(TemplatedControl.BorderBrushProperty, "CalculatorFunctionBorderBrush"),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0.8)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(12)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand))));

            Styles.Add(CreateStyle(x => x.OfType<Button>().Class("CBtnFn").Class(":pointerover"),
                ResourceSetter(TemplatedControl.BackgroundProperty, "CalculatorFunctionHoverBgBrush")));

            Styles.Add(CreateStyle(x => x.OfType<Button>().Class("CBtnFn").Class(":pressed"),
                ResourceSetter(TemplatedControl.BackgroundProperty, "CalculatorFunctionPressedBgBrush"),
                new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("scale(0.96)"))));

            // Memory keys have a fixed 28 px height, a 38 px minimum width and horizontal padding.
            // They stretch across the equal star columns of the memory row.
            Styles.Add(CreateStyle(x => x.OfType<Button>().Class("CBtnMem"),
                new Setter(TemplatedControl.FontFamilyProperty, new FontFamily(ManropeFont)),
                new Setter(TemplatedControl.FontSizeProperty, 9.5),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.Bold),
                ResourceSetter(TemplatedControl.ForegroundProperty, "CalculatorMemoryTextBrush"),
                ResourceSetter(TemplatedControl.BackgroundProperty, "CalculatorMemoryBgBrush"),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
                new Setter(Layoutable.HeightProperty, 28d),
                new Setter(Layoutable.MinWidthProperty, 38d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 0, 8, 0)),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand))));

            Styles.Add(CreateStyle(x => x.OfType<Button>().Class("CBtnMem").Class(":pointerover"),
                ResourceSetter(TemplatedControl.BackgroundProperty, "CalculatorMemoryHoverBgBrush")));

            Styles.Add(CreateStyle(x => x.OfType<Button>().Class("CBtnMem").Class(":pressed"),
                ResourceSetter(TemplatedControl.BackgroundProperty, "CalculatorMemoryPressedBgBrush"),
                new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("scale(0.94)"))));

            // Like the operator keys, the equals key has its background bound on the button
            // itself. Its hover and pressed feedback therefore uses opacity (0.88, then 0.75)
            // rather than a background change.
            Styles.Add(CreateStyle(x => x.OfType<Button>().Class("CBtnEq"),
                new Setter(TemplatedControl.FontFamilyProperty, new FontFamily(ManropeFont)),
                new Setter(TemplatedControl.FontSizeProperty, 21d),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.Bold),
                ResourceSetter(TemplatedControl.ForegroundProperty, "CalculatorOperatorTextBrush"),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(12)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand))));

            Styles.Add(CreateStyle(x => x.OfType<Button>().Class("CBtnEq").Class(":pointerover"),
                new Setter(Visual.OpacityProperty, 0.88)));

            Styles.Add(CreateStyle(x => x.OfType<Button>().Class("CBtnEq").Class(":pressed"),
                new Setter(Visual.OpacityProperty, 0.75),
                new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("scale(0.95)"))));
        }

        /// <summary>
        /// Stacks three layers in a Panel, with later children drawn on top: acrylic backdrop,
        /// card, then inner glow. All three share a 4 px margin so their 16 px rounded outlines
        /// line up. The backdrop and glow are not hit-testable, so pointer input reaches only the
        /// card.
        /// </summary>
        private Control BuildContent()
        {
            var root = new Panel();

            var acrylicMaterial = CreateAcrylicMaterial();
            // The backdrop ignores input and matches the card's 16 px corners, so the blur does
            // not show outside the card's outline.
            var acrylicBorder = new ExperimentalAcrylicBorder
            {
                IsHitTestVisible = false,
                CornerRadius = new CornerRadius(16),
                Margin = new Thickness(4),
                Material = acrylicMaterial
            };
            // The tint comes from the border's resource lookup. The observable pushes a new color
            // each time the ChartOptionsAcrylicTintColor resource available to the border changes.
            acrylicMaterial.Bind(ExperimentalAcrylicMaterial.TintColorProperty, acrylicBorder.GetResourceObservable("ChartOptionsAcrylicTintColor"));
            root.Children.Add(acrylicBorder);

            // The card hosts all interactive content; its look comes entirely from the CCard
            // style.
            var card = new Border { Margin = new Thickness(4), Child = BuildCardGrid() };
            card.Classes.Add("CCard");
            root.Children.Add(card);

            // IsHitTestVisible is also set by the CInnerGlow style. The value set here on the
            // control takes precedence and keeps the same result.
            var innerGlow = new Border { Margin = new Thickness(4), IsHitTestVisible = false };
            innerGlow.Classes.Add("CInnerGlow");
            root.Children.Add(innerGlow);

            return root;
        }

        private static ExperimentalAcrylicMaterial CreateAcrylicMaterial()
        {
            var material = new ExperimentalAcrylicMaterial
            {
                BackgroundSource = AcrylicBackgroundSource.Digger,
                TintOpacity = 0.88,
                MaterialOpacity = 0.78
            };
            // The tint color is bound to a resource through the acrylic border in BuildContent, so
            // it follows theme changes without rebuilding the material. TintOpacity and
            // MaterialOpacity are fixed values.
            return material;
        }

        /// <summary>
        /// The header, display and memory rows are Auto height, and the keypad fills the remaining
        /// star row. Each builder sets its own Grid.Row, so the order of the Add calls does not
        /// decide placement.
        /// </summary>
        private Control BuildCardGrid()
        {
            var grid = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*"),
                Margin = new Thickness(0)
            };

            grid.Children.Add(BuildHeader());
            grid.Children.Add(BuildDisplay());
            grid.Children.Add(BuildMemoryRow());
            grid.Children.Add(BuildKeypad());

            return grid;
        }

        /// <summary>
        /// Header row with three columns (Auto, *, Auto): accent badge, title block and close
        /// button. Its rounded top corners match the card's 16 px radius. A press anywhere in it
        /// goes to OnTitleBarPointerPressed, which starts a window drag.
        /// </summary>
        private Control BuildHeader()
        {
            var header = new Border
            {
                CornerRadius = new CornerRadius(16, 16, 0, 0),
                Padding = new Thickness(16, 12, 16, 12)
            };
            Grid.SetRow(header, 0);
            header.PointerPressed += OnTitleBarPointerPressed;
            BindResource(header, Border.BackgroundProperty, "CalculatorHeaderBgBrush");

            var layout = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };

            // The badge is decorative and is not a button. A press on it falls through to the
            // header handler and starts a drag.
            var badge = new Border
            {
                Width = 36,
                Height = 36,
                CornerRadius = new CornerRadius(10),
                Margin = new Thickness(0, 0, 12, 0),
                VerticalAlignment = VerticalAlignment.Center,
                BorderThickness = new Thickness(1),
                Effect = CreateShadow("ChartOptionsPrimaryShadowColor", 3, 8, 0.3),
                Child = new TextBlock
                {
                    Text = "🧮",
                    FontSize = 16,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            Grid.SetColumn(badge, 0);
            BindResource(badge, Border.BorderBrushProperty, "CalculatorInnerGlowBrush");
            BindResource(badge, Border.BackgroundProperty, "ChartOptionsAccentGradientBrush");
            layout.Children.Add(badge);

            // The title and subtitle stack in the star column, taking whatever width the badge and
            // close button leave.
            var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 1 };
            Grid.SetColumn(titles, 1);

            var title = new TextBlock
            {
                Text = "Calculator",
                FontFamily = new FontFamily(ManropeFont),
                FontSize = 11,
                FontWeight = FontWeight.Bold
            };
            BindResource(title, TextBlock.ForegroundProperty, "ChartOptionsTitleTextBrush");
            titles.Children.Add(title);

            var subtitle = new TextBlock
            {
                Text = "Professional number calculator",
                FontFamily = new FontFamily(ManropeFont),
                FontSize = 8.5
            };
            BindResource(subtitle, TextBlock.ForegroundProperty, "ChartOptionsSubTextBrush");
            titles.Children.Add(subtitle);

            layout.Children.Add(titles);

            var closeText = new TextBlock
            {
                Text = "✕",
                FontSize = 11,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            BindResource(closeText, TextBlock.ForegroundProperty, "ChartOptionsCloseTextBrush");

            // The close button is aligned to the top and its Click closes the window. Its content
            // is a TextBlock, which is why OnTitleBarPointerPressed also checks a TextBlock's
            // parent.
            var closeButton = new Button { VerticalAlignment = VerticalAlignment.Top, Content = closeText };
            closeButton.Classes.Add("CXBtn");
            Grid.SetColumn(closeButton, 2);
            closeButton.Click += OnCloseClick;
            layout.Children.Add(closeButton);

            header.Child = layout;
            return header;
        }

        /// <summary>
        /// Shows two right-aligned lines: the small Expression text above the large Display value.
        /// Long text is cut with a character ellipsis instead of widening the card. ClipToBounds
        /// keeps content inside the rounded corners.
        /// </summary>
        private Control BuildDisplay()
        {
            var display = new Border
            {
                Margin = new Thickness(16, 10, 16, 6),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(18, 12, 18, 12),
                ClipToBounds = true,
                Effect = CreateShadow("CalculatorDisplayShadowColor", 2, 8, 0.25)
            };
            Grid.SetRow(display, 1);
            BindResource(display, Border.BackgroundProperty, "CalculatorDisplayBgBrush");

            var lines = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto") };

            // MinHeight reserves at least 16 px for the expression line even when it renders
            // nothing, so the value line keeps its position.
            var expression = new TextBlock
            {
                FontFamily = new FontFamily(MonospaceFont),
                FontSize = 11,
                HorizontalAlignment = HorizontalAlignment.Right,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MinHeight = 16
            };
            Grid.SetRow(expression, 0);
            // Binding paths resolve against the inherited DataContext, which this class does not
            // assign.
            BindPath(expression, TextBlock.TextProperty, "Expression");
            BindResource(expression, TextBlock.ForegroundProperty, "CalculatorExpressionTextBrush");
            lines.Children.Add(expression);

            var value = new TextBlock
            {
                FontFamily = new FontFamily(MonospaceFont),
                FontSize = 31,
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Right,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 2, 0, 0)
            };
            Grid.SetRow(value, 1);
            BindPath(value, TextBlock.TextProperty, "Display");
            BindResource(value, TextBlock.ForegroundProperty, "CalculatorDisplayTextBrush");
            lines.Children.Add(value);

            display.Child = lines;
            return display;
        }

        /// <summary>
        /// Five equal star columns hold MC, MR, M+, M− and MS. The first four get a 3 px right
        /// margin and the last sits flush. The sixth, Auto column holds the M indicator.
        /// </summary>
        private Control BuildMemoryRow()
        {
            var memory = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,*,*,*,*,Auto"),
                Margin = new Thickness(16, 4, 16, 4)
            };
            Grid.SetRow(memory, 2);

            memory.Children.Add(CreateMemoryButton(0, "MC", "MemoryClearCommand", new Thickness(0, 0, 3, 0)));
            memory.Children.Add(CreateMemoryButton(1, "MR", "MemoryRecallCommand", new Thickness(0, 0, 3, 0)));
            memory.Children.Add(CreateMemoryButton(2, "M+", "MemoryAddCommand", new Thickness(0, 0, 3, 0)));
            memory.Children.Add(CreateMemoryButton(3, "M−", "MemorySubtractCommand", new Thickness(0, 0, 3, 0)));
            memory.Children.Add(CreateMemoryButton(4, "MS", "MemoryStoreCommand", new Thickness(0)));

            var indicator = new TextBlock
            {
                Text = "M",
                FontFamily = new FontFamily(ManropeFont),
                FontSize = 9,
                FontWeight = FontWeight.Bold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0)
            };
            Grid.SetColumn(indicator, 5);
            BindResource(indicator, TextBlock.ForegroundProperty, "CalculatorMemoryTextBrush");
            // While HasMemory is false the indicator is hidden and takes no layout space. The Auto
            // column then shrinks to nothing and the five buttons share its width.
            BindPath(indicator, Visual.IsVisibleProperty, "HasMemory");
            memory.Children.Add(indicator);

            return memory;
        }

        /// <summary>
        /// Memory buttons bind only Command by path and never set a CommandParameter.
        /// </summary>
        private static Button CreateMemoryButton(int column, string text, string commandPath, Thickness margin)
        {
            var button = new Button
            {
                Content = text,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = margin
            };
            Grid.SetColumn(button, column);
            button.Classes.Add("CBtnMem");
            BindPath(button, Button.CommandProperty, commandPath);
            return button;
        }

        /// <summary>
        /// A 6x4 grid of equal cells with 6 px gaps. The first two rows hold function keys. Digits
        /// run 7–9, 4–6 and 1–3 with operators in the right column, and the bottom row holds ±, 0,
        /// . and =.
        /// </summary>
        private Control BuildKeypad()
        {
            var keypad = new Grid
            {
                Margin = new Thickness(16, 6, 16, 16),
                RowDefinitions = new RowDefinitions("*,*,*,*,*,*"),
                ColumnDefinitions = new ColumnDefinitions("*,*,*,*"),
                RowSpacing = 6,
                ColumnSpacing = 6
            };
            Grid.SetRow(keypad, 3);

            keypad.Children.Add(CreateKey(0, 0, "CBtnFn", "x²", "SquareCommand"));
            keypad.Children.Add(CreateKey(0, 1, "CBtnFn", "√x", "SquareRootCommand"));
            keypad.Children.Add(CreateKey(0, 2, "CBtnFn", "1/x", "ReciprocalCommand"));
            // WithFontSize overrides the class size for single-glyph keys; here % is drawn at 15
            // instead of the CBtnFn 13.
            keypad.Children.Add(WithFontSize(CreateKey(0, 3, "CBtnFn", "%", "PercentCommand"), 15));

            keypad.Children.Add(CreateKey(1, 0, "CBtnFn", "CE", "ClearEntryCommand"));
            keypad.Children.Add(WithFontSize(CreateKey(1, 1, "CBtnFn", "C", "ClearCommand"), 15));
            keypad.Children.Add(WithFontSize(CreateKey(1, 2, "CBtnFn", "⌫", "BackspaceCommand"), 16));
            // Operator keys pass an ASCII operation as their parameter and display a separate
            // symbol. This key shows ÷ but passes "/", and the minus key shows − but passes "-".
            keypad.Children.Add(CreateOperatorKey(1, 3, "/", "÷"));

            keypad.Children.Add(CreateDigitKey(2, 0, "7"));
            keypad.Children.Add(CreateDigitKey(2, 1, "8"));
            keypad.Children.Add(CreateDigitKey(2, 2, "9"));
            keypad.Children.Add(CreateOperatorKey(2, 3, "*", "×"));

            keypad.Children.Add(CreateDigitKey(3, 0, "4"));
            keypad.Children.Add(CreateDigitKey(3, 1, "5"));
            keypad.Children.Add(CreateDigitKey(3, 2, "6"));
            keypad.Children.Add(CreateOperatorKey(3, 3, "-", "−"));

            keypad.Children.Add(CreateDigitKey(4, 0, "1"));
            keypad.Children.Add(CreateDigitKey(4, 1, "2"));
            keypad.Children.Add(CreateDigitKey(4, 2, "3"));
            keypad.Children.Add(CreateOperatorKey(4, 3, "+", "+"));

            keypad.Children.Add(WithFontSize(CreateKey(5, 0, "CBtnFn", "±", "NegateCommand"), 16));
            keypad.Children.Add(CreateDigitKey(5, 1, "0"));

            // The decimal key uses the CBtn number style, but size 19 and bold are set on the
            // control. These win over CBtn's 17 pt SemiBold.
            var decimalKey = WithFontSize(CreateKey(5, 2, "CBtn", ".", "DecimalCommand"), 19);
            decimalKey.FontWeight = FontWeight.Bold;
            keypad.Children.Add(decimalKey);

            // The "=" content is a TextBlock. Its background is bound locally to
            // CalculatorEqualsBgBrush, because the CBtnEq style sets no background.
            var equalsKey = CreateKey(5, 3, "CBtnEq", new TextBlock { Text = "=" }, "EqualsCommand");
            BindResource(equalsKey, TemplatedControl.BackgroundProperty, "CalculatorEqualsBgBrush");
            keypad.Children.Add(equalsKey);

            return keypad;
        }

        /// <summary>
        /// Digit keys all share DigitCommand and pass the digit string itself as the parameter; for
        /// example, the 7 key passes "7".
        /// </summary>
        private static Button CreateDigitKey(int row, int column, string digit)
        {
            return CreateKey(row, column, "CBtn", digit, "DigitCommand", digit);
        }

        private static Button CreateOperatorKey(int row, int column, string operation, string symbol)
        {
            var button = CreateKey(row, column, "CBtnOp", new TextBlock { Text = symbol }, "OperatorCommand", operation);
            BindResource(button, TemplatedControl.BackgroundProperty, "CalculatorOperatorBgBrush");
            return button;
        }

        /// <summary>
        /// Places the button in its cell, adds the style class and binds Command by path.
        /// CommandParameter is assigned only when a parameter is given, so keys without one keep
        /// the default. Content may be a string or a control.
        /// </summary>
        private static Button CreateKey(int row, int column, string styleClass, object content, string commandPath, object? parameter = null)
        {
            var button = new Button { Content = content };
            Grid.SetRow(button, row);
            Grid.SetColumn(button, column);
            button.Classes.Add(styleClass);
            BindPath(button, Button.CommandProperty, commandPath);
            if (parameter != null)
            {
                button.CommandParameter = parameter;
            }

            return button;
        }

        /// <summary>
        /// Sets the size on the control itself and returns the same button, so it can wrap a
        /// CreateKey call inline.
        /// </summary>
        private static Button WithFontSize(Button button, double fontSize)
        {
            button.FontSize = fontSize;
            return button;
        }

        /// <summary>
        /// The Style constructor applies the selector function to an empty starting selector, so
        /// x.OfType&lt;...&gt;() begins the chain. The setters are then copied in the order given.
        /// </summary>
        private static Style CreateStyle(Func<Selector?, Selector> selector, params SetterBase[] setters)
        {
            var style = new Style(selector);
            foreach (var setter in setters)
            {
                style.Setters.Add(setter);
            }

            return style;
        }

        /// <summary>
        /// A DynamicResourceExtension inside a setter is resolved for each control the style
        /// applies to. It looks up resourceKey from that control upward and re-applies when the
        /// resource changes.
        /// </summary>
        private static Setter ResourceSetter(AvaloniaProperty property, string resourceKey)
        {
            return new Setter(property, new DynamicResourceExtension(resourceKey));
        }

        /// <summary>
        /// The shadow falls straight down (OffsetX 0), and its color is bound to colorKey. Callers
        /// choose the offset, blur and opacity, for example 3, 10 and 0.35 for operator keys.
        /// </summary>
        private static DropShadowEffect CreateShadow(string colorKey, double offsetY, double blurRadius, double opacity)
        {
            var effect = new DropShadowEffect
            {
                OffsetX = 0,
                OffsetY = offsetY,
                BlurRadius = blurRadius,
                Opacity = opacity
            };
            BindResource(effect, DropShadowEffectBase.ColorProperty, colorKey);
            return effect;
        }

        /// <summary>
        /// This binding helper is used for properties set directly on controls rather than through
        /// styles, such as per-button backgrounds.
        /// </summary>
        private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string resourceKey)
        {
            // Unlike ResourceSetter, this binds on one specific object. That binding outranks any
            // style setter for the same property, which is why styled hover colors cannot replace
            // backgrounds bound here.
            target.Bind(property, new DynamicResourceExtension(resourceKey));
        }

        /// <summary>
        /// A Binding with only a path and no source resolves against the target's DataContext and
        /// follows its changes.
        /// </summary>
        private static void BindPath(AvaloniaObject target, AvaloniaProperty property, string path)
        {
            target.Bind(property, new Binding(path));
        }

        /// <summary>
        /// Starts a window drag from anywhere in the header except the close button. e.Source is
        /// the element actually pressed, which can be the Button itself or the TextBlock inside it
        /// whose Parent is the Button. Both cases return early so the click reaches the button.
        /// Presses on the badge or the titles go on to BeginMoveDrag.
        /// </summary>
        private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (e.Source is Button || (e.Source as TextBlock)?.Parent is Button)
            {
                return;
            }

            // BeginMoveDrag hands the move to the platform and requires the pointer-pressed event
            // that began the gesture.
            BeginMoveDrag(e);
        }

        /// <summary>
        /// The only way to close the window from its own UI, since the native chrome is hidden.
        /// </summary>
        private void OnCloseClick(object? sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
