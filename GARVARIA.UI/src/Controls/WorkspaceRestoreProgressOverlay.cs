using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace GARVARIA.UI.Controls;

/// <summary>
/// Semi-transparent cover over the main view while the saved workspace is being restored: a
/// message, the item being restored and a progress bar. Hidden until the restore shows it.
/// </summary>
public class WorkspaceRestoreProgressOverlay : UserControl
{
    private readonly TextBlock _message;
    private readonly TextBlock _item;
    private readonly ProgressBar _progress;

    public WorkspaceRestoreProgressOverlay()
    {
        IsVisible = false;
        ZIndex = 1000;

        _message = new TextBlock
        {
            Text = "Restoring workspace...",
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        _item = new TextBlock
        {
            FontSize = 11,
            Foreground = new SolidColorBrush(Color.Parse("#CCFFFFFF")),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        _progress = new ProgressBar { Minimum = 0, Maximum = 100, Width = 320, Height = 6 };

        Content = new Border
        {
            Background = new SolidColorBrush(Color.Parse("#99000000")),
            Child = new Border
            {
                Background = new SolidColorBrush(Color.Parse("#E0202633")),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(24, 18),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Child = new StackPanel { Spacing = 10, Children = { _message, _item, _progress } }
            }
        };
    }

    public Task ShowAsync()
    {
        return Dispatcher.UIThread.InvokeAsync(() =>
        {
            _progress.Value = 0;
            _item.Text = string.Empty;
            IsVisible = true;
        }).GetTask();
    }

    public Task HideAsync()
    {
        return Dispatcher.UIThread.InvokeAsync(() => IsVisible = false).GetTask();
    }

    public void UpdateProgress(string message, int currentStep, int totalSteps, string currentItem, double percentComplete)
    {
        Dispatcher.UIThread.Post(() =>
        {
            _message.Text = totalSteps > 0 ? $"{message} ({currentStep}/{totalSteps})" : message;
            _item.Text = currentItem;
            _progress.Value = Math.Clamp(percentComplete, 0, 100);
        });
    }

    public void SetComplete(string message)
    {
        Dispatcher.UIThread.Post(() =>
        {
            _message.Text = message;
            _item.Text = string.Empty;
            _progress.Value = 100;
        });
    }
}
