using Avalonia;
using Avalonia.Controls;
using GARVARIA.UI.Server;
using BriveTra.Account.Models;
using BriveTra.Account.Services;

namespace GARVARIA.UI.Views;

public partial class HistoryViews : UserControl
{
}
