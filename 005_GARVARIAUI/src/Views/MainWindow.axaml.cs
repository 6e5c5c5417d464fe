using System;
using Avalonia.Controls;
using Avalonia.Input;
using GARVARIA.Domain.Branding;

namespace GARVARIA.UI.Views;

/// <summary>
/// The main window: hosts the shell's MainView, passes the menu's hot keys to it and saves the
/// workspace when it closes.
/// </summary>
public partial class MainWindow : Window
{
    private bool _workspaceSaved;

    public MainWindow()
    {
        InitializeComponent();
        Title = Brand.DisplayName;
    }

    public MainWindow(MainView mainView) : this()
    {
        MainView = mainView;
        Content = mainView;
        KeyDown += OnMainWindowKeyDown;
        Closing += OnMainWindowClosing;
    }

    public MainView MainView { get; } = null!;

    /// <summary>
    /// The menu shows these gestures on its items; the window is where they are pressed.
    /// </summary>
    private void OnMainWindowKeyDown(object? sender, KeyEventArgs e)
    {
        switch (e.KeyModifiers, e.Key)
        {
            case (KeyModifiers.Control, Key.M):
                MainView.ToggleDockToolFromHotKey("MarketWatchDock");
                break;
            case (KeyModifiers.Control, Key.N):
                MainView.ToggleDockToolFromHotKey("NavigatorDock");
                break;
            case (KeyModifiers.Alt, Key.M):
                MainView.ShowDockToolFromHotKey("Chats");
                break;
            case (KeyModifiers.Alt, Key.E):
                MainView.ShowDockToolFromHotKey("HistoryTool");
                break;
            default:
                return;
        }
        e.Handled = true;
    }

    /// <summary>
    /// The close waits once for the workspace save, then goes ahead.
    /// </summary>
    private async void OnMainWindowClosing(object? sender, WindowClosingEventArgs e)
    {
        if (_workspaceSaved)
            return;

        e.Cancel = true;
        _workspaceSaved = true;
        try
        {
            await App.SaveWorkspaceAsync(MainView);
        }
        catch (Exception)
        {
        }
        Close();
    }
}
