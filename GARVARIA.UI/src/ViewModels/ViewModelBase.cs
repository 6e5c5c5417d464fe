using CommunityToolkit.Mvvm.ComponentModel;

namespace GARVARIA.UI.ViewModels;

/// <summary>
/// Base of the view models that ViewLocator turns into their views.
/// </summary>
public class ViewModelBase : ObservableObject
{
}
