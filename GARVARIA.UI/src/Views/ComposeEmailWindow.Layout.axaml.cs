/*
 * Builds the compose-email window's whole visual tree in code instead of loading markup.
 * InitializeComponent sets the window size and background, registers class-based styles, and then
 * stacks six sections into the rows of one grid inside a rounded border. Each section builder
 * creates its controls, places itself in its grid row and returns. Small factory helpers give
 * controls a style class, a data binding and a tooltip. Data comes from string-path bindings
 * resolved against the inherited DataContext, colors come from dynamic resource keys, and named
 * controls are registered in one shared NameScope that InitializeComponent attaches, completes and
 * then queries.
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
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace GARVARIA.UI.Views;

public partial class ComposeEmailWindow : Window
{
    /// <summary>
    /// Null until InitializeComponent has run; it then holds the message editor built in BuildBody,
    /// found through the name scope.
    /// </summary>
    private TextBox? BodyTextBox;
    /// <summary>
    /// Null until InitializeComponent has run; it then holds the footer's right-hand counter text
    /// block, which is given no Text binding and so must be set through this field.
    /// </summary>
    private TextBlock? CharCountLabel;


    /// <summary>
    /// One NameScope is passed into every builder that registers a named control. After all
    /// sections exist, the scope is attached to the window and completed, and only then are the two
    /// named controls looked up, so the Find calls must stay after the Build calls. Each builder
    /// sets its own Grid row, so the order of the Add calls does not decide where a section
    /// appears.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        Title = "Compose Email";
        Width = 920;
        Height = 720;
        MinWidth = 740;
        MinHeight = 540;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ExtendClientAreaToDecorationsHint = false;
        ExtendClientAreaTitleBarHeightHint = 39;
        SystemDecorations = SystemDecorations.Full;
        BindResource(this, BackgroundProperty, "SymbolDialogWindowBgBrush");

        AddStyles();

        var root = new Border
        {
            Margin = new Thickness(4),
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(1),
            ClipToBounds = true
        };
        BindResource(root, Border.BorderBrushProperty, "SymbolDialogRowBorderBrush");
        BindResource(root, Border.BackgroundProperty, "SymbolDialogSurfaceBgBrush");
        Content = root;

        var layout = new Grid { RowDefinitions = new RowDefinitions("32,Auto,Auto,Auto,*,Auto") };
        root.Child = layout;

        layout.Children.Add(BuildTitleBar());
        layout.Children.Add(BuildHeaderFields(nameScope));
        layout.Children.Add(BuildFormatToolbar(nameScope));
        layout.Children.Add(BuildInsertToolbar());
        layout.Children.Add(BuildBody(nameScope));
        layout.Children.Add(BuildFooter(nameScope));

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
        BodyTextBox = nameScope.Find<TextBox>("BodyTextBox");
        CharCountLabel = nameScope.Find<TextBlock>("CharCountLabel");
    }

    /// <summary>
    /// Registers window-level styles keyed by style class; a control opts in by adding the class
    /// name. Theme-dependent brushes go through ResourceSetter, and fixed metrics use plain
    /// setters. Values set locally on a control win over these setters, which is how single
    /// controls deviate from their style.
    /// </summary>
    private void AddStyles()
    {
        // One cursor instance is shared by the button and toggle styles below.
        var hand = new Cursor(StandardCursorType.Hand);

        // Caption style for the labels built by FieldRow. The fixed 62 px width and right
        // alignment match FieldRow's 62 px first column, so the colons of "To :", "Date :" and
        // "Subject :" end at the same x position.
        Styles.Add(new Style(x => x.OfType<SelectableTextBlock>().Class("hdrLabel"))
        {
            Setters =
            {
                ResourceSetter(TextBlock.ForegroundProperty, "SymbolDialogLabelBrush"),
                new Setter(TextBlock.FontFamilyProperty, FontFamily.Default),
                new Setter(TextBlock.FontWeightProperty, FontWeight.ExtraBold),
                new Setter(TextBlock.FontSizeProperty, 10.0),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right),
                new Setter(Layoutable.WidthProperty, 62.0),
                new Setter(TextBlock.LetterSpacingProperty, -0.3)
            }
        });

        // Value style for the read-only header text. Medium weight here is only a default: the To
        // value sets SemiBold locally, and the local value wins, so To renders SemiBold while Date
        // renders Medium.
        Styles.Add(new Style(x => x.OfType<SelectableTextBlock>().Class("fieldVal"))
        {
            Setters =
            {
                ResourceSetter(TextBlock.ForegroundProperty, "SymbolDialogTextBrush"),
                new Setter(TextBlock.FontFamilyProperty, FontFamily.Default),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Medium),
                new Setter(TextBlock.FontSizeProperty, 10.0),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left),
                new Setter(TextBlock.LetterSpacingProperty, -0.3)
            }
        });

        // Frame for each header value. A height of 26, minus 1 px borders and 3 px vertical
        // padding on each side, leaves 18 px inside. This is why the subject TextBox uses Height
        // 16.
        Styles.Add(new Style(x => x.OfType<Border>().Class("field3D"))
        {
            Setters =
            {
                new Setter(Border.CornerRadiusProperty, new CornerRadius(3)),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                ResourceSetter(Border.BorderBrushProperty, "SymbolDialogRowBorderBrush"),
                new Setter(Decorator.PaddingProperty, new Thickness(8, 3)),
                new Setter(Layoutable.HeightProperty, 26.0),
                ResourceSetter(Border.BackgroundProperty, "SymbolDialogInputBgBrush")
            }
        });

        // Base look for the plain toolbar buttons made by ToolbarButton. InsertButton later
        // overrides Padding locally with 8,3 to fit its wider icon-plus-caption content.
        Styles.Add(new Style(x => x.OfType<Button>().Class("tb3D"))
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(6, 3)),
                new Setter(Layoutable.MinWidthProperty, 28.0),
                new Setter(Layoutable.HeightProperty, 24.0),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(3)),
                new Setter(TemplatedControl.FontSizeProperty, 10.0),
                new Setter(TemplatedControl.FontFamilyProperty, FontFamily.Default),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(InputElement.CursorProperty, hand),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                ResourceSetter(TemplatedControl.BorderBrushProperty, "SymbolDialogRowBorderBrush"),
                ResourceSetter(TemplatedControl.BackgroundProperty, "SymbolDialogButtonBgBrush")
            }
        });

        // Pseudo-classes are matched by passing them to Class() with a leading colon. This style
        // only swaps the background while the pointer is over the button.
        Styles.Add(new Style(x => x.OfType<Button>().Class("tb3D").Class(":pointerover"))
        {
            Setters = { ResourceSetter(TemplatedControl.BackgroundProperty, "SymbolDialogButtonHoverBgBrush") }
        });

        // Declared after the hover style; when both match, the later style's background takes
        // effect, so a pressed button shows the pressed brush.
        Styles.Add(new Style(x => x.OfType<Button>().Class("tb3D").Class(":pressed"))
        {
            Setters = { ResourceSetter(TemplatedControl.BackgroundProperty, "SymbolDialogButtonPressedBgBrush") }
        });

        // Same metrics as tb3D, applied to the format ToggleButtons, with tighter 4,2 padding.
        Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("fmt3D"))
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(4, 2)),
                new Setter(Layoutable.MinWidthProperty, 28.0),
                new Setter(Layoutable.HeightProperty, 24.0),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(3)),
                new Setter(TemplatedControl.FontSizeProperty, 10.0),
                new Setter(TemplatedControl.FontFamilyProperty, FontFamily.Default),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(InputElement.CursorProperty, hand),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                ResourceSetter(TemplatedControl.BorderBrushProperty, "SymbolDialogRowBorderBrush"),
                ResourceSetter(TemplatedControl.BackgroundProperty, "SymbolDialogButtonBgBrush")
            }
        });

        // Hover background for the format toggles.
        Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("fmt3D").Class(":pointerover"))
        {
            Setters = { ResourceSetter(TemplatedControl.BackgroundProperty, "SymbolDialogButtonHoverBgBrush") }
        });

        // Shows an active format: while IsChecked is true, the toggle gets the accent border and
        // the selection background, so flags bound from the view model are visible.
        Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("fmt3D").Class(":checked"))
        {
            Setters =
            {
                ResourceSetter(TemplatedControl.BorderBrushProperty, "SymbolDialogAccentBrush"),
                ResourceSetter(TemplatedControl.BackgroundProperty, "SymbolDialogSelectionBgBrush")
            }
        });

        // Comes after the checked style. A checked toggle that is being pressed takes this
        // background but keeps the accent border, because this style sets no border brush.
        Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("fmt3D").Class(":pressed"))
        {
            Setters = { ResourceSetter(TemplatedControl.BackgroundProperty, "SymbolDialogButtonPressedBgBrush") }
        });

        // One-pixel vertical rule between toolbar groups. It stretches to the toolbar's inner
        // height, and the 4 px margin also trims it at the top and bottom.
        Styles.Add(new Style(x => x.OfType<Border>().Class("vSep3D"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 1.0),
                new Setter(Layoutable.MarginProperty, new Thickness(4)),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Stretch),
                ResourceSetter(Border.BackgroundProperty, "ToolGlassDividerBrush")
            }
        });

        // Compact look for the font family, font size and line spacing pickers. Height 24 matches
        // the toolbar buttons, so the strip lines up.
        Styles.Add(new Style(x => x.OfType<ComboBox>().Class("tbCombo"))
        {
            Setters =
            {
                new Setter(Layoutable.HeightProperty, 24.0),
                new Setter(TemplatedControl.FontSizeProperty, 10.0),
                new Setter(TemplatedControl.FontFamilyProperty, FontFamily.Default),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(6, 2)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(3)),
                ResourceSetter(TemplatedControl.BackgroundProperty, "SymbolDialogInputBgBrush"),
                ResourceSetter(TemplatedControl.ForegroundProperty, "SymbolDialogTextBrush"),
                ResourceSetter(TemplatedControl.BorderBrushProperty, "SymbolDialogRowBorderBrush"),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1))
            }
        });
    }

    /// <summary>
    /// Builds row 0: the mail icon, title and subtitle on the left, and a date badge on the right.
    /// The middle star column is left empty, so it absorbs spare width and pushes the badge to the
    /// right edge.
    /// </summary>
    private static Control BuildTitleBar()
    {
        // IsHitTestVisible false removes the bar and all its children from hit testing. Pointer
        // input reaches none of them, so the selectable text inside cannot be selected.
        var titleBar = new Border
        {
            IsHitTestVisible = false,
            Padding = new Thickness(12, 0),
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
        Grid.SetRow(titleBar, 0);
        BindResource(titleBar, Border.BorderBrushProperty, "SymbolDialogRowBorderBrush");
        BindResource(titleBar, Border.BackgroundProperty, "SymbolDialogSectionBgBrush");

        // Columns are Auto,*,Auto: the title panel goes in column 0, the badge in column 2, and
        // column 1 stays empty.
        var titleGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        titleBar.Child = titleGrid;

        var titlePanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(titlePanel, 0);
        titleGrid.Children.Add(titlePanel);

        // A fixed 20 px square with 3 px padding leaves 14 px for the 9-size icon glyph, which is
        // centred both ways.
        var iconBox = new Border
        {
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(3),
            Width = 20,
            Height = 20,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindResource(iconBox, Border.BackgroundProperty, "SymbolDialogButtonBgBrush");
        var icon = Glyph("✉", 9, "SymbolDialogAccentBrush");
        icon.VerticalAlignment = VerticalAlignment.Center;
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        iconBox.Child = icon;
        titlePanel.Children.Add(iconBox);

        // Glyph only sets text, size and brush, so the weight, family and letter spacing shared
        // with the other captions are applied afterwards.
        var title = Glyph("Compose Email", 10, "SymbolDialogTextBrush");
        title.FontFamily = FontFamily.Default;
        title.FontWeight = FontWeight.ExtraBold;
        title.VerticalAlignment = VerticalAlignment.Center;
        title.LetterSpacing = -0.3;
        titlePanel.Children.Add(title);

        var dash = Glyph("—", 8, "SymbolDialogMutedTextBrush");
        dash.VerticalAlignment = VerticalAlignment.Center;
        dash.Margin = new Thickness(2, 0);
        titlePanel.Children.Add(dash);

        var subtitle = Glyph("Trading Platform", 10, "SymbolDialogLabelBrush");
        subtitle.FontFamily = FontFamily.Default;
        subtitle.FontWeight = FontWeight.Medium;
        subtitle.VerticalAlignment = VerticalAlignment.Center;
        subtitle.LetterSpacing = -0.3;
        titlePanel.Children.Add(subtitle);

        // CornerRadius 10 rounds the badge's ends.
        var dateBadge = new Border
        {
            CornerRadius = new CornerRadius(10),
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(8, 3),
            BorderThickness = new Thickness(1)
        };
        Grid.SetColumn(dateBadge, 2);
        BindResource(dateBadge, Border.BorderBrushProperty, "SymbolDialogRowBorderBrush");
        BindResource(dateBadge, Border.BackgroundProperty, "SymbolDialogInputBgBrush");
        titleGrid.Children.Add(dateBadge);

        var datePanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        dateBadge.Child = datePanel;

        // No resource key is passed, so this glyph keeps the inherited foreground.
        var calendar = Glyph("📅", 7);
        calendar.VerticalAlignment = VerticalAlignment.Center;
        datePanel.Children.Add(calendar);

        var dateText = new SelectableTextBlock
        {
            FontFamily = FontFamily.Default,
            FontWeight = FontWeight.SemiBold,
            FontSize = 10,
            VerticalAlignment = VerticalAlignment.Center,
            LetterSpacing = -0.3
        };
        // Resolves Date against the DataContext inherited from the window. StringFormat adds a
        // prefix, so a Date value X shows as "Date : X".
        dateText.Bind(TextBlock.TextProperty, new Binding("Date") { StringFormat = "Date : {0}" });
        BindResource(dateText, TextBlock.ForegroundProperty, "SymbolDialogLabelBrush");
        datePanel.Children.Add(dateText);

        return titleBar;
    }

    /// <summary>
    /// Builds row 1 as three label/value rows, 5 px apart. To and Date are selectable but read-only
    /// text. Subject is a TextBox whose Text binding is two-way by default, so typing writes back
    /// to the Subject property.
    /// </summary>
    private static Control BuildHeaderFields(NameScope nameScope)
    {
        var section = new Border
        {
            Padding = new Thickness(12, 8),
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
        Grid.SetRow(section, 1);
        BindResource(section, Border.BorderBrushProperty, "SymbolDialogRowBorderBrush");
        BindResource(section, Border.BackgroundProperty, "SymbolDialogSectionBgBrush");

        var rows = new StackPanel { Spacing = 5 };
        section.Child = rows;

        // The local SemiBold overrides the weight from the fieldVal style.
        var toValue = new SelectableTextBlock { FontWeight = FontWeight.SemiBold };
        toValue.Bind(TextBlock.TextProperty, new Binding("To"));
        toValue.Classes.Add("fieldVal");
        rows.Children.Add(FieldRow("To :", toValue));

        // Uses the same Date path as the title-bar badge, here without the prefix.
        var dateValue = new SelectableTextBlock();
        dateValue.Bind(TextBlock.TextProperty, new Binding("Date"));
        dateValue.Classes.Add("fieldVal");
        rows.Children.Add(FieldRow("Date :", dateValue));

        // Stripped of its own border, background and padding, so the surrounding field3D frame
        // supplies the look. MinHeight 0 clears any theme minimum, so Height 16 applies and fits
        // the frame's 18 px content area.
        var subjectTextBox = new TextBox
        {
            Name = "SubjectTextBox",
            FontFamily = FontFamily.Default,
            FontSize = 10,
            FontWeight = FontWeight.Normal,
            LetterSpacing = -0.3,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Padding = new Thickness(0),
            MinHeight = 0,
            Height = 16,
            Watermark = "Enter subject...",
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            TextAlignment = TextAlignment.Left
        };
        // Registered under the same string as its Name, so it can be found through the window's
        // scope once that scope is completed.
        nameScope.Register("SubjectTextBox", subjectTextBox);
        subjectTextBox.Bind(TextBox.TextProperty, new Binding("Subject"));
        BindResource(subjectTextBox, TemplatedControl.ForegroundProperty, "SymbolDialogTextBrush");
        rows.Children.Add(FieldRow("Subject :", subjectTextBox));

        return section;
    }

    /// <summary>
    /// Builds row 2, one horizontal strip split by dividers into groups: font pickers, format
    /// toggles, alignment, line spacing, lists, indent and clear. It is an instance method because
    /// its buttons attach this window's click handlers; the combos and toggles bind to view-model
    /// paths instead.
    /// </summary>
    private Control BuildFormatToolbar(NameScope nameScope)
    {
        // Height 36, minus 4 px vertical padding on each side and the 1 px bottom border, leaves
        // 27 px for the 24 px controls.
        var toolbar = new Border
        {
            Padding = new Thickness(8, 4),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Height = 36
        };
        Grid.SetRow(toolbar, 2);
        BindResource(toolbar, Border.BorderBrushProperty, "SymbolDialogRowBorderBrush");
        BindResource(toolbar, Border.BackgroundProperty, "SymbolDialogSectionBgBrush");

        var items = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3 };
        toolbar.Child = items;

        // The SelectedFontFamily path is also bound to the body's FontFamily in BuildBody, so
        // picking a family restyles the whole body, not a selected span.
        var fontFamilyCombo = ToolbarCombo(nameScope, "FontFamilyCombo", "FontFamilies", "SelectedFontFamily", "Font Family");
        fontFamilyCombo.Width = 120;
        items.Children.Add(fontFamilyCombo);

        // Width and MinWidth are both 68, which pins the size picker. Its SelectedFontSize path
        // drives the body's FontSize the same way.
        var fontSizeCombo = ToolbarCombo(nameScope, "FontSizeCombo", "FontSizes", "SelectedFontSize", "Font Size");
        fontSizeCombo.Width = 68;
        fontSizeCombo.MinWidth = 68;
        items.Children.Add(fontSizeCombo);

        items.Children.Add(VerticalDivider());

        // Each toggle's glyph previews its own effect: bold weight, italic style, or an underline
        // or strikethrough decoration.
        var bold = Glyph("B", 9, "SymbolDialogTextBrush");
        bold.FontWeight = FontWeight.Bold;
        bold.FontFamily = FontFamily.Default;
        // IsChecked binds two-way to IsBold, so the toggle both shows and sets the flag, and the
        // checked style marks it when active.
        items.Children.Add(FormatToggle("Bold (Ctrl+B)", "IsBold", bold));

        var italic = Glyph("I", 9, "SymbolDialogTextBrush");
        italic.FontStyle = FontStyle.Italic;
        italic.FontFamily = FontFamily.Default;
        items.Children.Add(FormatToggle("Italic (Ctrl+I)", "IsItalic", italic));

        var underline = Glyph("U", 9, "SymbolDialogTextBrush");
        underline.FontFamily = FontFamily.Default;
        underline.TextDecorations = new TextDecorationCollection
        {
            new TextDecoration { Location = TextDecorationLocation.Underline }
        };
        items.Children.Add(FormatToggle("Underline (Ctrl+U)", "IsUnderline", underline));

        var strikethrough = Glyph("S", 9, "SymbolDialogTextBrush");
        strikethrough.FontFamily = FontFamily.Default;
        strikethrough.TextDecorations = new TextDecorationCollection
        {
            new TextDecoration { Location = TextDecorationLocation.Strikethrough }
        };
        items.Children.Add(FormatToggle("Strikethrough", "IsStrikethrough", strikethrough));

        items.Children.Add(VerticalDivider());

        // Alignment, list, indent and clear are plain buttons with click handlers, not bindings.
        // They act at once and hold no on/off state.
        items.Children.Add(ToolbarButton("Align Left", AlignLeft_Click, Glyph("☰", 9, "SymbolDialogTextBrush")));

        var alignCenter = Glyph("≡", 11, "SymbolDialogTextBrush");
        alignCenter.FontWeight = FontWeight.Bold;
        items.Children.Add(ToolbarButton("Align Center", AlignCenter_Click, alignCenter));

        // Uses the same glyph as Align Left and differs only by its RightToLeft flow direction.
        var alignRight = Glyph("☰", 9, "SymbolDialogTextBrush");
        alignRight.FlowDirection = FlowDirection.RightToLeft;
        items.Children.Add(ToolbarButton("Align Right", AlignRight_Click, alignRight));

        items.Children.Add(VerticalDivider());

        // Icon and combo share a small panel so they stay together as one group. The tooltip text
        // is set on both.
        var lineSpacingPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 3,
            VerticalAlignment = VerticalAlignment.Center
        };
        var lineSpacingIcon = Glyph("↕", 8, "SymbolDialogLabelBrush");
        lineSpacingIcon.VerticalAlignment = VerticalAlignment.Center;
        ToolTip.SetTip(lineSpacingIcon, "Line Spacing");
        lineSpacingPanel.Children.Add(lineSpacingIcon);

        var lineSpacingCombo = ToolbarCombo(nameScope, "LineSpacingCombo", "LineSpacings", "SelectedLineSpacing", "Line Spacing");
        lineSpacingCombo.Width = 68;
        lineSpacingCombo.MinWidth = 68;
        lineSpacingPanel.Children.Add(lineSpacingCombo);
        items.Children.Add(lineSpacingPanel);

        items.Children.Add(VerticalDivider());

        items.Children.Add(ToolbarButton("Bullet List", InsertBulletList_Click, Glyph("•≡", 8, "SymbolDialogTextBrush")));

        var numbered = Glyph("1.", 8, "SymbolDialogTextBrush");
        numbered.FontWeight = FontWeight.SemiBold;
        numbered.FontFamily = FontFamily.Default;
        items.Children.Add(ToolbarButton("Numbered List", InsertNumberedList_Click, numbered));

        items.Children.Add(VerticalDivider());

        items.Children.Add(ToolbarButton("Increase Indent", IncreaseIndent_Click, Glyph("→≡", 8, "SymbolDialogTextBrush")));
        items.Children.Add(ToolbarButton("Decrease Indent", DecreaseIndent_Click, Glyph("←≡", 8, "SymbolDialogTextBrush")));

        items.Children.Add(VerticalDivider());

        // Uses the validation text brush so the clear action stands apart from the other glyphs.
        var clear = Glyph("Tx", 8, "CreateAlertValidationTextBrush");
        clear.FontFamily = FontFamily.Default;
        clear.FontWeight = FontWeight.Bold;
        items.Children.Add(ToolbarButton("Clear Formatting", ClearFormatting_Click, clear));

        return toolbar;
    }

    /// <summary>
    /// Builds row 3, a 30 px strip of three icon-plus-caption buttons. Each is wired to its own
    /// click handler for inserting a signature, a template or a horizontal line.
    /// </summary>
    private Control BuildInsertToolbar()
    {
        var toolbar = new Border
        {
            Padding = new Thickness(8, 3),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Height = 30
        };
        Grid.SetRow(toolbar, 3);
        BindResource(toolbar, Border.BorderBrushProperty, "SymbolDialogRowBorderBrush");
        BindResource(toolbar, Border.BackgroundProperty, "SymbolDialogSectionBgBrush");

        var items = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        toolbar.Child = items;

        items.Children.Add(InsertButton("Insert Signature", InsertSignature_Click, "✍", "Signature"));
        items.Children.Add(InsertButton("Insert Template", InsertTemplate_Click, "📋", "Template"));
        items.Children.Add(InsertButton("Insert Horizontal Line", InsertHorizontalRule_Click, "—", "Line"));

        return toolbar;
    }

    /// <summary>
    /// Builds row 4, the message editor, in the grid's star row, which gets whatever height the
    /// other rows leave. At the default 720 height: root margin 8, border 2, title 32, header 105
    /// (padding 16, three 26 px rows, two 5 px gaps, 1 px border), toolbars 36 and 30, and footer
    /// 40. That leaves about 467 px for this row.
    /// </summary>
    private static Control BuildBody(NameScope nameScope)
    {
        var frame = new Border
        {
            Margin = new Thickness(10, 6),
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(1),
            ClipToBounds = true
        };
        Grid.SetRow(frame, 4);
        BindResource(frame, Border.BorderBrushProperty, "SymbolDialogSurfaceBorderBrush");
        BindResource(frame, Border.BackgroundProperty, "SymbolDialogInputBgBrush");

        // AcceptsReturn and AcceptsTab keep Enter and Tab inside the editor as text instead of
        // moving focus. VerticalContentAlignment Top anchors the text at the top of the tall box.
        var bodyTextBox = new TextBox
        {
            Name = "BodyTextBox",
            AcceptsReturn = true,
            AcceptsTab = true,
            TextWrapping = TextWrapping.Wrap,
            Watermark = "Type your message here...",
            BorderThickness = new Thickness(0),
            Padding = new Thickness(10, 8),
            Background = Brushes.Transparent,
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Top,
            TextAlignment = TextAlignment.Left
        };
        // Registered so InitializeComponent can assign it to the BodyTextBox field after the scope
        // completes.
        nameScope.Register("BodyTextBox", bodyTextBox);
        bodyTextBox.Bind(TextBox.TextProperty, new Binding("Body"));
        // Font family and size follow the toolbar combos' selection paths and apply to all body
        // text at once.
        bodyTextBox.Bind(TemplatedControl.FontFamilyProperty, new Binding("SelectedFontFamily"));
        bodyTextBox.Bind(TemplatedControl.FontSizeProperty, new Binding("SelectedFontSize"));
        BindResource(bodyTextBox, TemplatedControl.ForegroundProperty, "SymbolDialogTextBrush");
        frame.Child = bodyTextBox;

        return frame;
    }

    /// <summary>
    /// Builds row 5 with columns Auto,Auto,*,Auto: Send and Discard on the left, a status area
    /// filling the middle, and the counter at the right edge.
    /// </summary>
    private Control BuildFooter(NameScope nameScope)
    {
        var footer = new Border
        {
            Padding = new Thickness(10, 6),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Height = 40
        };
        Grid.SetRow(footer, 5);
        BindResource(footer, Border.BorderBrushProperty, "SymbolDialogRowBorderBrush");
        BindResource(footer, Border.BackgroundProperty, "SymbolDialogSectionBgBrush");

        var footerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto") };
        footer.Child = footerGrid;

        // Send uses fixed local brushes rather than resource keys, so its colors stay the same
        // across themes. The background is a top-to-bottom gradient with stops at 0, 0.2, 0.5, 0.8
        // and 1.
        var sendButton = new Button
        {
            Padding = new Thickness(16, 4),
            CornerRadius = new CornerRadius(4),
            Margin = new Thickness(0, 0, 6, 0),
            Height = 28,
            BorderThickness = new Thickness(1),
            BorderBrush = new ImmutableSolidColorBrush(0xFF2E5AD0),
            Cursor = new Cursor(StandardCursorType.Hand),
            Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.FromUInt32(0xFF5B8AFF), 0),
                    new GradientStop(Color.FromUInt32(0xFF4A7BFF), 0.2),
                    new GradientStop(Color.FromUInt32(0xFF3B6AE8), 0.5),
                    new GradientStop(Color.FromUInt32(0xFF2E5AD0), 0.8),
                    new GradientStop(Color.FromUInt32(0xFF3565DD), 1)
                }
            }
        };
        Grid.SetColumn(sendButton, 0);
        sendButton.Click += OnSendClick;
        // The enabled state comes from CanSend. While it is false, the button takes no clicks, so
        // OnSendClick is not raised.
        sendButton.Bind(InputElement.IsEnabledProperty, new Binding("CanSend"));
        ToolTip.SetTip(sendButton, "Send Email");

        var sendContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        var sendIcon = Glyph("📤", 8);
        sendIcon.VerticalAlignment = VerticalAlignment.Center;
        sendContent.Children.Add(sendIcon);
        // Fixed white text, matching the fixed gradient behind it rather than theme brushes.
        sendContent.Children.Add(new SelectableTextBlock
        {
            Text = "Send",
            FontSize = 10,
            FontWeight = FontWeight.ExtraBold,
            FontFamily = FontFamily.Default,
            Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center,
            LetterSpacing = -0.3
        });
        sendButton.Content = sendContent;
        footerGrid.Children.Add(sendButton);

        // Unlike Send, Discard takes its border and background from theme resources.
        var discardButton = new Button
        {
            Padding = new Thickness(12, 4),
            CornerRadius = new CornerRadius(4),
            Height = 28,
            BorderThickness = new Thickness(1),
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        Grid.SetColumn(discardButton, 1);
        discardButton.Click += OnDiscardClick;
        BindResource(discardButton, TemplatedControl.BorderBrushProperty, "SymbolDialogRowBorderBrush");
        ToolTip.SetTip(discardButton, "Discard Draft");
        BindResource(discardButton, TemplatedControl.BackgroundProperty, "SymbolDialogButtonBgBrush");

        var discardContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        var discardIcon = Glyph("🗑", 8);
        discardIcon.VerticalAlignment = VerticalAlignment.Center;
        discardContent.Children.Add(discardIcon);
        var discardText = Glyph("Discard", 10, "SymbolDialogLabelBrush");
        discardText.FontFamily = FontFamily.Default;
        discardText.FontWeight = FontWeight.Medium;
        discardText.VerticalAlignment = VerticalAlignment.Center;
        discardText.LetterSpacing = -0.3;
        discardContent.Children.Add(discardText);
        discardButton.Content = discardContent;
        footerGrid.Children.Add(discardButton);

        // Sits in the star column, taking the width left between the buttons and the counter. Its
        // 10 px left margin separates it from Discard.
        var statusPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0)
        };
        Grid.SetColumn(statusPanel, 2);

        // A thin indeterminate bar, 60 by 2 px, shown only while IsSending is true.
        var progress = new ProgressBar { IsIndeterminate = true, Width = 60, Height = 2 };
        progress.Bind(Visual.IsVisibleProperty, new Binding("IsSending"));
        statusPanel.Children.Add(progress);

        var statusText = new SelectableTextBlock
        {
            FontSize = 10,
            FontFamily = FontFamily.Default,
            FontWeight = FontWeight.Medium,
            VerticalAlignment = VerticalAlignment.Center,
            LetterSpacing = -0.3
        };
        // The status message is always shown; the error text next to it appears only while
        // HasError is true.
        statusText.Bind(TextBlock.TextProperty, new Binding("StatusMessage"));
        BindResource(statusText, TextBlock.ForegroundProperty, "SymbolDialogMutedTextBrush");
        statusPanel.Children.Add(statusText);

        var errorText = new SelectableTextBlock
        {
            FontSize = 10,
            FontFamily = FontFamily.Default,
            FontWeight = FontWeight.Medium,
            VerticalAlignment = VerticalAlignment.Center,
            LetterSpacing = -0.3
        };
        // Uses the validation brush so errors stand apart from the muted status text.
        errorText.Bind(TextBlock.TextProperty, new Binding("ErrorMessage"));
        BindResource(errorText, TextBlock.ForegroundProperty, "CreateAlertValidationTextBrush");
        errorText.Bind(Visual.IsVisibleProperty, new Binding("HasError"));
        statusPanel.Children.Add(errorText);

        footerGrid.Children.Add(statusPanel);

        // Pinned to the last Auto column, so it hugs the right edge. It is registered by name so
        // code can reach it through the CharCountLabel field.
        var charCountLabel = new SelectableTextBlock
        {
            Name = "CharCountLabel",
            FontSize = 10,
            FontFamily = FontFamily.Default,
            FontWeight = FontWeight.Medium,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0),
            LetterSpacing = -0.3
        };
        Grid.SetColumn(charCountLabel, 3);
        nameScope.Register("CharCountLabel", charCountLabel);
        BindResource(charCountLabel, TextBlock.ForegroundProperty, "SymbolDialogMutedTextBrush");
        footerGrid.Children.Add(charCountLabel);

        return footer;
    }

    /// <summary>
    /// Two-column row: a 62 px caption column and a star value column. The value is wrapped in a
    /// field3D Border, so every header value gets the same 26 px framed box.
    /// </summary>
    private static Grid FieldRow(string label, Control value)
    {
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("62,*") };

        var caption = new SelectableTextBlock { Text = label };
        Grid.SetColumn(caption, 0);
        caption.Classes.Add("hdrLabel");
        row.Children.Add(caption);

        var field = new Border { Child = value };
        Grid.SetColumn(field, 1);
        field.Classes.Add("field3D");
        row.Children.Add(field);

        return row;
    }

    /// <summary>
    /// Name and registration use the same string, so a lookup through the window's scope finds this
    /// combo. Each name must be unique within that scope.
    /// </summary>
    private static ComboBox ToolbarCombo(NameScope nameScope, string name, string itemsPath, string selectedPath, string toolTip)
    {
        var combo = new ComboBox { Name = name };
        nameScope.Register(name, combo);
        combo.Classes.Add("tbCombo");
        // ItemsSource supplies the choices, and SelectedItem binds two-way by default, so a pick
        // is written back to the selected path.
        combo.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
        combo.Bind(SelectingItemsControl.SelectedItemProperty, new Binding(selectedPath));
        ToolTip.SetTip(combo, toolTip);
        return combo;
    }

    /// <summary>
    /// IsChecked binds to the given path and is two-way by default, so clicking the toggle updates
    /// that property.
    /// </summary>
    private static ToggleButton FormatToggle(string toolTip, string checkedPath, Control content)
    {
        var toggle = new ToggleButton { Content = content };
        toggle.Classes.Add("fmt3D");
        toggle.Bind(ToggleButton.IsCheckedProperty, new Binding(checkedPath));
        ToolTip.SetTip(toggle, toolTip);
        return toggle;
    }

    /// <summary>
    /// Uses the routed-event handler type, so the window's instance click handlers can be passed in
    /// directly. Each call subscribes the handler once to its own new button.
    /// </summary>
    private static Button ToolbarButton(string toolTip, EventHandler<RoutedEventArgs> onClick, Control content)
    {
        var button = new Button { Content = content };
        button.Classes.Add("tb3D");
        button.Click += onClick;
        ToolTip.SetTip(button, toolTip);
        return button;
    }

    /// <summary>
    /// Builds the icon and caption content, then reuses ToolbarButton for the class, handler and
    /// tooltip. The local 8,3 padding then overrides the tb3D value of 6,3.
    /// </summary>
    private static Button InsertButton(string toolTip, EventHandler<RoutedEventArgs> onClick, string icon, string caption)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        content.Children.Add(Glyph(icon, 8));

        var text = Glyph(caption, 10, "SymbolDialogLabelBrush");
        text.FontFamily = FontFamily.Default;
        text.FontWeight = FontWeight.Medium;
        content.Children.Add(text);

        var button = ToolbarButton(toolTip, onClick, content);
        button.Padding = new Thickness(8, 3);
        return button;
    }

    /// <summary>
    /// The divider carries only the vSep3D class; its width, margin and brush all come from that
    /// style.
    /// </summary>
    private static Border VerticalDivider()
    {
        var divider = new Border();
        divider.Classes.Add("vSep3D");
        return divider;
    }

    /// <summary>
    /// Shared factory for glyphs and captions. With a null key no Foreground is set, so the block
    /// inherits its container's foreground; with a key, the brush is bound dynamically.
    /// </summary>
    private static SelectableTextBlock Glyph(string text, double fontSize, string? foregroundKey = null)
    {
        var block = new SelectableTextBlock { Text = text, FontSize = fontSize };
        if (foregroundKey != null)
            BindResource(block, TextBlock.ForegroundProperty, foregroundKey);
        return block;
    }

    /// <summary>
    /// For style setters: the setter holds a DynamicResourceExtension, so the value is looked up by
    /// key for each styled control and follows later changes to that resource.
    /// </summary>
    private static Setter ResourceSetter(AvaloniaProperty property, string key) =>
        new Setter(property, new DynamicResourceExtension(key));

    /// <summary>
    /// The same dynamic lookup for one control: the key is resolved by searching up from the
    /// target, and the property updates when that resource changes, such as on a theme switch.
    /// </summary>
    private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string key) =>
        target.Bind(property, new DynamicResourceExtension(key));
}
