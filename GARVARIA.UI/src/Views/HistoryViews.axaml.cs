/*
 * Part of an Avalonia user control that keeps two solid-colour brushes, each parsed once from a
 * hex string.
 */
using Avalonia.Controls;

namespace GARVARIA.UI.Views;

public partial class HistoryViews : UserControl
{
    /// <summary>
    /// Static readonly, so every instance of this control shares one brush object.
    /// </summary>
    private static readonly Avalonia.Media.IBrush TakeProfitRowBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#C5E8C5"));
    private static readonly Avalonia.Media.IBrush StopLossRowBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#F2C5C8"));
}
