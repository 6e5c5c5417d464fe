/*
 * Builds in code the visual tree for one account card in the user search window and returns its
 * outer Border, whose bindings resolve against the data context the card receives. Build lays out
 * a header with three columns (avatar, login and account details, status badges) and a details
 * panel that can be shown or hidden. It relies on small helpers: CreateText makes every text
 * element, CreateLabel makes a muted caption, and CreateField places a captioned column in the
 * details grid. Most colours come from dynamic resource lookups, so a theme change restyles cards
 * that already exist; only the avatar shadow and the balance and equity colours are fixed values.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace GARVARIA.UI.Views.ToolWindow;

public partial class UserSearchWindow : Avalonia.Controls.Window
{
    private partial class AccountCardTemplate
    {
        /// <summary>
        /// Avalonia reads the comma-separated names as a fallback list and uses the first family it
        /// can resolve.
        /// </summary>
        private const string MonospaceFont = "Consolas,Menlo,monospace";
        /// <summary>
        /// In Avalonia, "$Default" stands for the application's default font family.
        /// </summary>
        private const string DefaultFont = "$Default";

        /// <summary>
        /// Elements are created once per call, so each card gets its own tree; the data shown comes
        /// only from the bindings, not from arguments.
        /// </summary>
        public static object Build(System.IServiceProvider serviceProvider)
        {
            var card = new Border();
            // The second binding negates IsActive, so exactly one of the two classes is applied at
            // any moment: with IsActive true the card gets UsAccActive and loses UsAccCard. Styles
            // keyed on these class names decide the card's look.
            card.BindClass("UsAccActive", new Binding("IsActive"), null);
            card.BindClass("UsAccCard", new Binding("!IsActive"), null);

            var content = new StackPanel { Spacing = 5d };
            card.Child = content;

            // Header: avatar, login and type, status badges
            var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            content.Children.Add(header);

            // A corner radius of 17, half the 34 width and height, turns the square border into a
            // circle.
            var avatar = new Border
            {
                Width = 34d,
                Height = 34d,
                CornerRadius = new CornerRadius(17d),
                Margin = new Thickness(0d, 0d, 10d, 0d),
                VerticalAlignment = VerticalAlignment.Center,
                BorderThickness = new Thickness(1d),
                Effect = new DropShadowEffect
                {
                    Color = Color.FromUInt32(0xFF3949ABu),
                    OffsetX = 0d,
                    OffsetY = 2d,
                    BlurRadius = 6d,
                    Opacity = 0.2
                }
            };
            Grid.SetColumn(avatar, 0);
            BindResource(avatar, Border.BorderBrushProperty, "ToolGlassInnerCardBorderBrush");
            BindResource(avatar, Border.BackgroundProperty, "ChartOptionsAccentGradientBrush");
            header.Children.Add(avatar);

            // A login is far wider than the avatar at any normal size, so it is drawn at 6 points,
            // capped at 30 wide to sit inside the 34-wide circle and its 1-pixel border, and cut
            // with an ellipsis.
            var avatarText = CreateText(MonospaceFont, 6d, FontWeight.Bold);
            avatarText.Bind(TextBlock.TextProperty, new Binding("Login"));
            BindResource(avatarText, TextBlock.ForegroundProperty, "ToolGlassPrimaryButtonTextBrush");
            avatarText.HorizontalAlignment = HorizontalAlignment.Center;
            avatarText.VerticalAlignment = VerticalAlignment.Center;
            avatarText.MaxWidth = 30d;
            avatarText.TextTrimming = TextTrimming.CharacterEllipsis;
            avatar.Child = avatarText;

            var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2d };
            Grid.SetColumn(info, 1);
            header.Children.Add(info);

            var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6d };
            info.Children.Add(titleRow);

            var loginText = CreateText(MonospaceFont, 11d, FontWeight.Bold);
            loginText.Bind(TextBlock.TextProperty, new Binding("Login"));
            BindResource(loginText, TextBlock.ForegroundProperty, "ToolGlassPrimaryTextBrush");
            titleRow.Children.Add(loginText);

            var typeBadge = new Border
            {
                CornerRadius = new CornerRadius(4d),
                Padding = new Thickness(6d, 2d, 6d, 2d),
                VerticalAlignment = VerticalAlignment.Center
            };
            BindResource(typeBadge, Border.BackgroundProperty, "UserSearchAccountTypeBgBrush");
            titleRow.Children.Add(typeBadge);

            var typeText = CreateText(DefaultFont, 6d, FontWeight.Bold);
            typeText.Bind(TextBlock.TextProperty, new Binding("AccountType"));
            BindResource(typeText, TextBlock.ForegroundProperty, "UserSearchAccountTypeTextBrush");
            typeBadge.Child = typeText;

            var subRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4d };
            info.Children.Add(subRow);

            var groupText = CreateText(DefaultFont, 7d, FontWeight.Medium);
            groupText.Bind(TextBlock.TextProperty, new Binding("Group"));
            BindResource(groupText, TextBlock.ForegroundProperty, "ToolGlassSecondaryTextBrush");
            subRow.Children.Add(groupText);

            var currencyText = CreateText(DefaultFont, 7d, FontWeight.Medium);
            BindResource(currencyText, TextBlock.ForegroundProperty, "ToolGlassMutedTextBrush");
            // A MultiBinding is used here so that StringFormat can add a bullet prefix; with its
            // single child binding, a Currency of "USD" is shown as "• USD".
            var currencyBinding = new MultiBinding { StringFormat = "• {0}" };
            currencyBinding.Bindings.Add(new Binding("Currency"));
            currencyText.Bind(TextBlock.TextProperty, currencyBinding);
            subRow.Children.Add(currencyText);

            var status = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2d };
            Grid.SetColumn(status, 2);
            header.Children.Add(status);

            var activeBadge = new Border
            {
                CornerRadius = new CornerRadius(5d),
                Padding = new Thickness(8d, 4d, 8d, 4d)
            };
            // The two badges read separate properties, IsActive and IsInactive, so they stay
            // mutually exclusive only if the data keeps them opposite; if both were true, both
            // badges would stack in the status column.
            activeBadge.Bind(Visual.IsVisibleProperty, new Binding("IsActive"));
            BindResource(activeBadge, Border.BackgroundProperty, "InfoAccountDeviceButtonBgBrush");
            status.Children.Add(activeBadge);

            var activeText = CreateText(DefaultFont, 6d, FontWeight.Bold);
            activeText.Text = "● ACTIVE";
            BindResource(activeText, TextBlock.ForegroundProperty, "InfoAccountDeviceButtonTitleBrush");
            activeBadge.Child = activeText;

            var inactiveBadge = new Border
            {
                CornerRadius = new CornerRadius(5d),
                Padding = new Thickness(8d, 4d, 8d, 4d)
            };
            inactiveBadge.Bind(Visual.IsVisibleProperty, new Binding("IsInactive"));
            BindResource(inactiveBadge, Border.BackgroundProperty, "CreateAlertValidationBarBrush");
            status.Children.Add(inactiveBadge);

            var inactiveText = CreateText(DefaultFont, 6d, FontWeight.Bold);
            inactiveText.Text = "⊘ DEACTIVE";
            BindResource(inactiveText, TextBlock.ForegroundProperty, "CreateAlertValidationTextBrush");
            inactiveBadge.Child = inactiveText;

            // Details panel
            var details = new Border
            {
                CornerRadius = new CornerRadius(8d),
                Padding = new Thickness(10d, 8d, 10d, 8d),
                Margin = new Thickness(44d, 0d, 0d, 0d),
                BorderThickness = new Thickness(1d)
            };
            // When IsExpanded is false the panel is invisible, and the StackPanel gives it no
            // space, so the card shrinks to its header.
            details.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));
            BindResource(details, Border.BorderBrushProperty, "ToolGlassInnerCardBorderBrush");
            BindResource(details, Border.BackgroundProperty, "UserSearchDetailsCardBgBrush");
            content.Children.Add(details);

            // Row 0 holds name and server, row 1 holds balance and equity, and row 2 holds the
            // last-login field across both columns.
            var detailsGrid = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
                ColumnDefinitions = new ColumnDefinitions("*,*")
            };
            details.Child = detailsGrid;

            var nameField = CreateField(detailsGrid, 0, 0, false, "NAME");
            var nameText = CreateText(DefaultFont, 8.5, FontWeight.SemiBold);
            nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
            BindResource(nameText, TextBlock.ForegroundProperty, "ToolGlassPrimaryTextBrush");
            nameField.Children.Add(nameText);

            var serverField = CreateField(detailsGrid, 0, 1, false, "SERVER");
            var serverText = CreateText(DefaultFont, 8.5, FontWeight.SemiBold);
            serverText.Bind(TextBlock.TextProperty, new Binding("Server"));
            BindResource(serverText, TextBlock.ForegroundProperty, "ToolGlassPrimaryTextBrush");
            serverField.Children.Add(serverText);

            // Row 1 fields take the 4-pixel top margin to separate them from the row 0 fields
            // above.
            var balanceField = CreateField(detailsGrid, 1, 0, true, "BALANCE");
            var balanceText = CreateText(MonospaceFont, 8d, FontWeight.Bold);
            balanceText.Bind(TextBlock.TextProperty, new Binding("Balance"));
            // Balance and equity use fixed brushes rather than theme resources, so they keep the
            // same colour under every theme.
            balanceText.Foreground = new ImmutableSolidColorBrush(0xFF2E7D32u);
            balanceField.Children.Add(balanceText);

            var equityField = CreateField(detailsGrid, 1, 1, true, "EQUITY");
            var equityText = CreateText(MonospaceFont, 8d, FontWeight.Bold);
            equityText.Bind(TextBlock.TextProperty, new Binding("Equity"));
            equityText.Foreground = new ImmutableSolidColorBrush(0xFF1565C0u);
            equityField.Children.Add(equityText);

            // This field is built inline because it spans both columns, which CreateField does not
            // set. The whole block, caption included, is hidden when HasLastLogin is false.
            var lastLoginField = new StackPanel { Spacing = 1d, Margin = new Thickness(0d, 4d, 0d, 0d) };
            Grid.SetRow(lastLoginField, 2);
            Grid.SetColumnSpan(lastLoginField, 2);
            lastLoginField.Bind(Visual.IsVisibleProperty, new Binding("HasLastLogin"));
            lastLoginField.Children.Add(CreateLabel("LAST LOGIN"));
            detailsGrid.Children.Add(lastLoginField);

            var lastLoginText = CreateText(MonospaceFont, 7.5, FontWeight.SemiBold);
            lastLoginText.Bind(TextBlock.TextProperty, new Binding("LastLogin"));
            BindResource(lastLoginText, TextBlock.ForegroundProperty, "ToolGlassSecondaryTextBrush");
            lastLoginField.Children.Add(lastLoginText);

            return card;
        }

        /// <summary>
        /// Creates a caption-topped StackPanel at the given grid cell and adds it to the grid. It
        /// is returned so the caller can append the value text under the caption; withTopMargin
        /// adds 4 pixels above it.
        /// </summary>
        private static StackPanel CreateField(Grid grid, int row, int column, bool withTopMargin, string label)
        {
            var field = new StackPanel { Spacing = 1d };
            Grid.SetRow(field, row);
            Grid.SetColumn(field, column);
            if (withTopMargin)
            {
                field.Margin = new Thickness(0d, 4d, 0d, 0d);
            }
            field.Children.Add(CreateLabel(label));
            grid.Children.Add(field);
            return field;
        }

        /// <summary>
        /// Captions have fixed text, so they are set directly instead of bound, at 5.5 points in
        /// the muted theme brush.
        /// </summary>
        private static SelectableTextBlock CreateLabel(string text)
        {
            var label = CreateText(DefaultFont, 5.5, FontWeight.Medium);
            label.Text = text;
            BindResource(label, TextBlock.ForegroundProperty, "ToolGlassMutedTextBrush");
            return label;
        }

        /// <summary>
        /// Every text element is a SelectableTextBlock, so users can select and copy logins,
        /// balances and other values from a card. A new FontFamily is parsed from the name on each
        /// call.
        /// </summary>
        private static SelectableTextBlock CreateText(string fontFamily, double fontSize, FontWeight fontWeight)
        {
            return new SelectableTextBlock
            {
                FontFamily = new FontFamily(fontFamily),
                FontSize = fontSize,
                FontWeight = fontWeight
            };
        }

        /// <summary>
        /// A DynamicResourceExtension binding looks the key up in the target's resource scope and
        /// updates the property when that resource changes, for example when the theme switches.
        /// </summary>
        private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string resourceKey)
        {
            target.Bind(property, new DynamicResourceExtension(resourceKey));
        }
    }
}
