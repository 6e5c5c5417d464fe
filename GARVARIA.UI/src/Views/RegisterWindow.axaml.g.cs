#pragma warning disable CS1591
#pragma warning disable 649

namespace GARVARIA.UI.Views
{
    public partial class RegisterWindow : 
        global::Avalonia.Controls.Window
    {
        private partial class CompanyCardTemplate
        {
            public static object Build(global::System.IServiceProvider? serviceProvider)
            {
                var card = new global::Avalonia.Controls.Border();
                card.Classes.Add("CompanyResultCard");
                card.Padding = new global::Avalonia.Thickness(8d, 6d, 8d, 6d);
                card.CornerRadius = new global::Avalonia.CornerRadius(6d, 6d, 6d, 6d);
                card.Margin = new global::Avalonia.Thickness(0d, 0d, 0d, 4d);

                var grid = new global::Avalonia.Controls.Grid();
                grid.ColumnDefinitions = new global::Avalonia.Controls.ColumnDefinitions("32,*,Auto");
                grid.ColumnSpacing = 8d;
                card.Child = grid;

                var logoFrame = new global::Avalonia.Controls.Border();
                logoFrame.Width = 28d;
                logoFrame.Height = 28d;
                logoFrame.CornerRadius = new global::Avalonia.CornerRadius(6d, 6d, 6d, 6d);
                logoFrame.Bind(global::Avalonia.Controls.Border.BackgroundProperty,
                    new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("RegisterCard2BgBrush"));
                logoFrame.Bind(global::Avalonia.Controls.Border.BorderBrushProperty,
                    new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("RegisterBorderBrush"));
                logoFrame.BorderThickness = new global::Avalonia.Thickness(1d, 1d, 1d, 1d);
                grid.Children.Add(logoFrame);

                var logo = new global::Avalonia.Controls.Image();
                logo.Bind(global::Avalonia.Controls.Image.SourceProperty,
                    new global::Avalonia.Data.Binding("LogoBitmap"));
                logo.Stretch = global::Avalonia.Media.Stretch.Uniform;
                logo.Bind(global::Avalonia.Visual.IsVisibleProperty,
                    new global::Avalonia.Data.Binding("LogoBitmap")
                    {
                        Converter = global::Avalonia.Data.Converters.ObjectConverters.IsNotNull
                    });
                logo.Width = 20d;
                logo.Height = 20d;
                logoFrame.Child = logo;

                var textPanel = new global::Avalonia.Controls.StackPanel();
                global::Avalonia.Controls.Grid.SetColumn(textPanel, 1);
                textPanel.Spacing = 2d;
                textPanel.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
                grid.Children.Add(textPanel);

                var nameText = new global::Avalonia.Controls.TextBlock();
                nameText.Bind(global::Avalonia.Controls.TextBlock.TextProperty,
                    new global::Avalonia.Data.Binding("Name"));
                nameText.FontFamily = new global::Avalonia.Media.FontFamily("Manrope");
                nameText.FontSize = 10d;
                nameText.FontWeight = global::Avalonia.Media.FontWeight.ExtraBold;
                nameText.Bind(global::Avalonia.Controls.TextBlock.ForegroundProperty,
                    new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("RegisterTitleTextBrush"));
                textPanel.Children.Add(nameText);

                var domainText = new global::Avalonia.Controls.TextBlock();
                domainText.FontFamily = new global::Avalonia.Media.FontFamily("Manrope");
                domainText.FontSize = 10d;
                domainText.Bind(global::Avalonia.Controls.TextBlock.ForegroundProperty,
                    new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("RegisterWatermarkBrush"));
                domainText.Inlines.Add(new global::Avalonia.Controls.Documents.Run { Text = "Domain: " });
                domainText.Inlines.Add(" ");
                var domainRun = new global::Avalonia.Controls.Documents.Run();
                domainRun.Bind(global::Avalonia.Controls.Documents.Run.TextProperty,
                    new global::Avalonia.Data.Binding("Domain"));
                domainRun.Bind(global::Avalonia.Controls.Documents.TextElement.ForegroundProperty,
                    new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("RegisterSubTextBrush"));
                domainText.Inlines.Add(domainRun);
                textPanel.Children.Add(domainText);

                var statePanel = new global::Avalonia.Controls.StackPanel();
                global::Avalonia.Controls.Grid.SetColumn(statePanel, 2);
                statePanel.Orientation = global::Avalonia.Layout.Orientation.Horizontal;
                statePanel.Spacing = 6d;
                statePanel.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
                grid.Children.Add(statePanel);

                var selectedBadge = new global::Avalonia.Controls.Border();
                selectedBadge.CornerRadius = new global::Avalonia.CornerRadius(4d, 4d, 4d, 4d);
                selectedBadge.Padding = new global::Avalonia.Thickness(6d, 2d, 6d, 2d);
                selectedBadge.Bind(global::Avalonia.Controls.Border.BackgroundProperty,
                    new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("RegisterAccentWeakBrush"));
                selectedBadge.Bind(global::Avalonia.Visual.IsVisibleProperty, CreateIsSelectedBinding(false));
                statePanel.Children.Add(selectedBadge);

                var selectedText = new global::Avalonia.Controls.TextBlock();
                selectedText.Text = "Selected";
                selectedText.FontFamily = new global::Avalonia.Media.FontFamily("Manrope");
                selectedText.FontSize = 10d;
                selectedText.FontWeight = global::Avalonia.Media.FontWeight.ExtraBold;
                selectedText.Bind(global::Avalonia.Controls.TextBlock.ForegroundProperty,
                    new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("RegisterAccentBrush"));
                selectedBadge.Child = selectedText;

                var chevron = new global::Avalonia.Controls.PathIcon();
                chevron.Width = 10d;
                chevron.Height = 10d;
                chevron.Data = global::Avalonia.Media.Geometry.Parse("M8.59,16.59L13.17,12L8.59,7.41L10,6l6,6l-6,6L8.59,16.59z");
                chevron.Bind(global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty,
                    new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("RegisterWatermarkBrush"));
                chevron.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
                chevron.Bind(global::Avalonia.Visual.IsVisibleProperty, CreateIsSelectedBinding(true));
                statePanel.Children.Add(chevron);

                return card;
            }

            private static global::Avalonia.Data.Binding CreateIsSelectedBinding(bool negate)
            {
                var binding = new global::Avalonia.Data.Binding("IsSelected")
                {
                    RelativeSource = new global::Avalonia.Data.RelativeSource(global::Avalonia.Data.RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(global::Avalonia.Controls.ListBoxItem)
                    }
                };
                if (negate)
                {
                    binding.Converter = global::Avalonia.Data.Converters.BoolConverters.Not;
                }
                return binding;
            }
        }
    }
}
#pragma warning restore CS1591
