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

    public MainWindow(Control? mainView) : this()
    {
        Content = mainView;
        Closing += OnMainWindowClosing;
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
            await App.SaveWorkspaceAsync(Content as Control);
        }
        catch (Exception)
        {
        }
        Close();
    }
}
