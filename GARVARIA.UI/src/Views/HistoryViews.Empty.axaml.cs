using Avalonia;
using Avalonia.Controls;

namespace GARVARIA.UI.Views;

public partial class HistoryViews : UserControl
{
}
