/*
 * Builds three modal dialogs over this window: a yes/no confirmation, a single-line text prompt
 * and an information notice. Each method stacks the message text and its buttons into a panel,
 * wraps that panel with CreateGlassDialog and shows the result modally. A TaskCompletionSource
 * carries the outcome. The button handlers set it and close the dialog, and the Closed handler
 * supplies a default when the window is dismissed another way. Callers await the returned task to
 * get the user's choice once the dialog has closed.
 */
#nullable enable
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace GARVARIA.UI.Views.ToolWindow;

public partial class TemplateManagerWindow : Window
{
    /// <summary>
    /// Resolves to true only when the Yes button is clicked. Cancel, or closing the window any
    /// other way, gives false. The Yes label stays the same whatever message is passed.
    /// </summary>
    private async Task<bool> ConfirmMessageAsync(string message, string icon = "🏰", string title = "Confirm")
    {
        var yesBtn = CreateGlassButton("Yes, Restore", primary: true);
        var noBtn = CreateGlassButton("Cancel", primary: false);

        var btnRow = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Margin = new Avalonia.Thickness(0, 12, 0, 0)
        };
        btnRow.Children.Add(yesBtn);
        btnRow.Children.Add(noBtn);

        var content = new StackPanel { Margin = new Avalonia.Thickness(20, 16), Spacing = 10 };
        content.Children.Add(new TextBlock
        {
            Text = message, FontSize = 12, FontFamily = new FontFamily("Manrope"),
            Foreground = new SolidColorBrush(Color.Parse("#3A4A6C")),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            MaxWidth = 360
        });
        content.Children.Add(btnRow);

        var dialog = CreateGlassDialog(icon, title, width: 440, height: 260, content);

        var tcs = new TaskCompletionSource<bool>();
        // The result is set before Close is called, so the Closed handler that Close raises finds
        // the task already completed.
        yesBtn.Click += (_, _) => { tcs.TrySetResult(true); dialog.Close(); };
        noBtn.Click += (_, _) => { tcs.TrySetResult(false); dialog.Close(); };
        // TrySetResult ignores later calls once the task is complete, so this false fallback
        // cannot overwrite a true set by the Yes button.
        dialog.Closed += (_, _) => tcs.TrySetResult(false);
        // ShowDialog completes when the window closes, and every way of closing sets the task
        // first, so the await below finishes at once.
        await dialog.ShowDialog(this);
        return await tcs.Task;
    }

    /// <summary>
    /// defaultValue pre-fills the text box. Save returns whatever Text holds at that moment, which
    /// may be empty. Cancel or any other close returns null.
    /// </summary>
    private async Task<string?> ShowInputDialogAsync(string message, string? defaultValue = null,
        string icon = "✏️", string title = "Input")
    {
        var tb = new TextBox
        {
            Text = defaultValue,
            MinWidth = 280,
            FontSize = 12,
            FontFamily = new FontFamily("Manrope"),
            CornerRadius = new CornerRadius(10),
            Padding = new Avalonia.Thickness(12, 9),
            Background = new SolidColorBrush(Color.Parse("#C0FFFFFF")),
            Foreground = new SolidColorBrush(Color.Parse("#111")),
            BorderBrush = new SolidColorBrush(Color.Parse("#40B0C0D0")),
            BorderThickness = new Thickness(1),
            CaretBrush = new SolidColorBrush(Color.Parse("#222"))
        };

        var saveBtn = CreateGlassButton("Save", primary: true);
        var cancelBtn = CreateGlassButton("Cancel", primary: false);

        var btnRow = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Margin = new Avalonia.Thickness(0, 12, 0, 0)
        };
        btnRow.Children.Add(saveBtn);
        btnRow.Children.Add(cancelBtn);

        var content = new StackPanel { Margin = new Avalonia.Thickness(20, 16), Spacing = 10 };
        content.Children.Add(new TextBlock
        {
            Text = message, FontSize = 12, FontFamily = new FontFamily("Manrope"),
            Foreground = new SolidColorBrush(Color.Parse("#3A4A6C")),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        });
        content.Children.Add(tb);
        content.Children.Add(btnRow);

        var dialog = CreateGlassDialog(icon, title, width: 420, height: 230, content);

        var tcs = new TaskCompletionSource<string?>();
        // tb.Text is read when the click happens, so the value includes the user's edits rather
        // than the initial default.
        saveBtn.Click += (_, _) => { tcs.TrySetResult(tb.Text); dialog.Close(); };
        cancelBtn.Click += (_, _) => { tcs.TrySetResult(null); dialog.Close(); };
        // Same fallback as in the confirmation dialog: this null applies only if neither button
        // has already completed the task.
        dialog.Closed += (_, _) => tcs.TrySetResult(null);
        await dialog.ShowDialog(this);
        return await tcs.Task;
    }

    /// <summary>
    /// Completes once the notice is dismissed. The bool result carries no meaning, so OK and a
    /// plain window close both resolve it the same way.
    /// </summary>
    private async Task ShowInfoAsync(string message, string icon = "🏰", string title = "Info")
    {
        var okBtn = CreateGlassButton("OK", primary: true);

        var content = new StackPanel { Margin = new Avalonia.Thickness(20, 16), Spacing = 10 };
        content.Children.Add(new TextBlock
        {
            Text = message, FontSize = 12, FontFamily = new FontFamily("Manrope"),
            Foreground = new SolidColorBrush(Color.Parse("#3A4A6C")),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            MaxWidth = 340
        });
        content.Children.Add(new StackPanel
        {
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            Margin = new Avalonia.Thickness(0, 8, 0, 0),
            Children = { okBtn }
        });

        var dialog = CreateGlassDialog(icon, title, width: 420, height: 220, content);

        var tcs = new TaskCompletionSource<bool>();
        okBtn.Click += (_, _) => { tcs.TrySetResult(true); dialog.Close(); };
        // Without this handler, closing the window by other means would leave the task incomplete
        // and the await below would never finish.
        dialog.Closed += (_, _) => tcs.TrySetResult(true);
        await dialog.ShowDialog(this);
        await tcs.Task;
    }
}
