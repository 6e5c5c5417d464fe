/*
 * XAML markup extension that turns an icon name into an icon control through
 * SvgIconProvider.CreateIcon at Size (default 24), or into an empty Panel when no name is set.
 */
using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using GARVARIA.Infrastructure.Services;

namespace GARVARIA.UI.MarkupExtensions;
public class SvgIconExtension : MarkupExtension
{
    public double Size { get; set; } = 24;
    public SvgIconExtension() { }
    public SvgIconExtension(string iconName) { IconName = iconName; }
    /// <summary>
    /// Lets XAML pass the icon name as the extension's positional argument.
    /// </summary>
    [ConstructorArgument("iconName")]
    public string? IconName { get; set; }
    public Color? Color { get; set; }
    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        if (string.IsNullOrEmpty(IconName))
            return new Panel();
        return SvgIconProvider.CreateIcon(IconName, Size);
    }
}
