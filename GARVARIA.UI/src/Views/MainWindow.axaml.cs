using System;
using Avalonia.Controls;
using GARVARIA.Domain.Branding;

namespace GARVARIA.UI.Views;

/// <summary>
/// The main window: hosts the shell's main view and saves the workspace when it closes.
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
        Closing += OnMainWindowClosing;
    }

    public MainView MainView { get; } = null!;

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
