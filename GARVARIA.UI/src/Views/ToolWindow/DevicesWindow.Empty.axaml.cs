using Avalonia.Controls;

namespace GARVARIA.UI.Views.ToolWindow;

/// <summary>
/// Code-behind for <see cref="DevicesWindow"/>.
/// </summary>
public partial class DevicesWindow : Window
{
}
