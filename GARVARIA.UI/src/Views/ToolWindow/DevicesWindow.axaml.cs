/*
 * Code-behind for a window that creates a DevicesViewModel in its constructor and makes it the
 * DataContext. Lifecycle handlers load data once with messages shown, then start auto-refresh,
 * stop it when the window closes, and report focus changes to the view model. Button handlers pass
 * session termination and password actions to the view model, while cancel resets the password
 * fields directly.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using GARVARIA.UI.ViewModels;

namespace GARVARIA.UI.Views.ToolWindow;

/// <summary>
/// Devices and Change Password tab window
/// </summary>
public partial class DevicesWindow : Window
{
    public DevicesViewModel ViewModel { get; }

    public DevicesWindow()
    {
        InitializeComponent();
        // ViewModel is getter-only, so this is its only assignment and every handler below uses
        // this one instance.
        ViewModel = new DevicesViewModel();
        DataContext = ViewModel;
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
    
    /// <summary>
    /// Awaiting the first load before StartAutoRefresh means auto-refresh starts only after the
    /// initial data has loaded.
    /// </summary>
    private async void OnWindowLoaded(object? sender, RoutedEventArgs e)
    {
        // Load data initially
        await ViewModel.LoadDataAsync(showMessages: true);
        
        // Start auto-refresh
        ViewModel.StartAutoRefresh();
    }
    
    private void OnWindowClosed(object? sender, EventArgs e)
    {
        // Stop auto-refresh when window closes
        ViewModel.StopAutoRefresh();
    }
    
    private void OnWindowActivated(object? sender, EventArgs e)
    {
        // Window gained focus
        ViewModel.SetWindowFocused(true);
    }
    
    private void OnWindowDeactivated(object? sender, EventArgs e)
    {
        // Window lost focus
        ViewModel.SetWindowFocused(false);
    }
    
    private void OnTitleBarPointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        // Only a left-button press starts a window move drag; other buttons are ignored.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }
    
    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private async void OnTerminateSessionClick(object? sender, RoutedEventArgs e)
    {
        // The button's Tag must hold the operation id string; a click from a sender without one
        // does nothing.
        if (sender is Button button && button.Tag is string operationId)
        {
            await ViewModel.TerminateSessionAsync(operationId);
        }
    }

    private async void OnTerminateAllClick(object? sender, RoutedEventArgs e)
    {
        await ViewModel.TerminateAllOtherSessionsAsync();
    }

    private void OnChangePasswordClick(object? sender, RoutedEventArgs e)
    {
        ViewModel.ToggleChangePasswordPanel();
    }

    private async void OnSubmitPasswordChange(object? sender, RoutedEventArgs e)
    {
        await ViewModel.ChangePasswordAsync();
    }

    private void OnCancelPasswordChange(object? sender, RoutedEventArgs e)
    {
        // Clearing all three password fields and the error flag makes the panel open empty next
        // time.
        ViewModel.ShowChangePasswordPanel = false;
        ViewModel.CurrentPassword = "";
        ViewModel.NewPassword = "";
        ViewModel.ConfirmPassword = "";
        ViewModel.ShowPasswordError = false;
    }
}
