/*
 * Hosts the login form: it creates its own view model, shows the title bar buttons for the current
 * platform, and loads saved credentials once the window opens unless auto-login is skipped or a
 * user is already authenticated. When the view model reports login completion, the window closes
 * with that outcome as its result.
 */
using System;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using GARVARIA.UI.ViewModels;
using GARVARIA.Infrastructure.Services;

namespace GARVARIA.UI.Views;

public partial class LoginWindow : Window
{
    private readonly LoginWindowModel _viewModel;

    public LoginWindow()
    {
        InitializeComponent();
        _viewModel = new LoginWindowModel();
        DataContext = _viewModel;

        // 订阅登录完成事件
        _viewModel.OnLoginCompleted += OnLoginCompleted;

        // 根据平台显示对应的标题栏按钮
        ConfigurePlatformTitleBarButtons();

        // 窗口打开后尝试自动登录
        Opened += OnWindowOpened;
    }

    /// <summary>
    /// Read only in the Opened handler, so it must be set before the window is shown to have any
    /// effect.
    /// </summary>
    public bool SkipAutoLogin { get; set; }

    private void ConfigurePlatformTitleBarButtons()
    {
        // FindControl yields null when no control has that name, which is why each visibility
        // change below is null-guarded.
        var macButtons = this.FindControl<StackPanel>("MacButtons");
        var winButtons = this.FindControl<StackPanel>("WinButtons");

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            // macOS: 红绿灯按钮在左侧
            if (macButtons != null) macButtons.IsVisible = true;
            if (winButtons != null) winButtons.IsVisible = false;
        }
        else
        {
            // Windows/Linux: 最小化+关闭按钮在右侧
            if (macButtons != null) macButtons.IsVisible = false;
            if (winButtons != null) winButtons.IsVisible = true;
        }
    }

    private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press starts a window drag; other buttons do nothing here.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }

    private void OnTitleBarMinimizeClick(object? sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void OnTitleBarCloseClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private async void OnWindowOpened(object? sender, EventArgs e)
    {
        // 从登出返回时跳过自动登录
        if (SkipAutoLogin || AuthenticationService.Instance.IsAuthenticated)
            return;

        await _viewModel.LoadSavedCredentialsAsync();
    }

    /// <summary>
    /// Runs for failure as well as success, so the window closes either way and the caller reads
    /// the flag.
    /// </summary>
    private void OnLoginCompleted(bool success)
    {
        // 使用ShowDialog返回结果
        Close(success);
    }
}
