using CommunityToolkit.Mvvm.ComponentModel;

namespace GARVARIA.UI.ViewModels;

/// <summary>
/// View model of the Market Watch ticks tab, handed to the main view with the other panel view
/// models; the ticks chart itself is driven by the Market Watch view.
/// </summary>
public class TicksViewModel : ObservableObject
{
}
