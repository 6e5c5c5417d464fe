using CommunityToolkit.Mvvm.ComponentModel;

namespace GARVARIA.UI.ViewModels;

/// <summary>
/// View model of the Data Window panel; the main view forwards it to the DataView it hosts.
/// </summary>
public class DataViewModel : ObservableObject
{
}
