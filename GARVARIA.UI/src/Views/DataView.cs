using Avalonia.Controls;

namespace GARVARIA.UI.Views;

/// <summary>
/// The Data Window panel; the main view gives it the DataViewModel of the main view model.
/// </summary>
public class DataView : UserControl
{
}
