/*
 * Hosts a search window over a view model it creates itself, loading data when the window opens,
 * starting live refresh only after that load finishes, and disposing the view model on close.
 */
using Avalonia.Controls;
using Avalonia.Input;
using GARVARIA.UI.ViewModels;

namespace GARVARIA.UI.Views.ToolWindow;

public partial class UserSearchWindow : Window
{
    public UserSearchWindow()
    {
        InitializeComponent();
        ViewModel = new UserSearchViewModel();
        DataContext = ViewModel;

        Opened += async (_, _) =>
        {
            await ViewModel.LoadDataAsync();
            ViewModel.StartLiveRefresh();
        };

        Closed += (_, _) =>
        {
            ViewModel.Dispose();
        };
    }

    public UserSearchViewModel ViewModel { get; }

    private void InitializeComponent()
    {
        Populate_UserSearchWindow_Root(null!, this);
    }

    private void OnTitleBarPointerPressed(object sender, PointerPressedEventArgs e)
    {
        // Only a left-button press starts a window drag, so other buttons on the title bar do not
        // move it.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }

    private void OnCloseClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Close();
    }

    private void OnSearchClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The window only forwards the click, and the search itself runs in the view model.
        ViewModel.ExecuteSearch();
    }
}
