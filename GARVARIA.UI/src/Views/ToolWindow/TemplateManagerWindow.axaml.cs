/*
 * Runs a tool window that lists saved workspace templates and lets the user save the current
 * workspace as a template, load one back into the running charts, export the current settings as a
 * JSON file, and delete templates from the list. The template actions all go through one
 * WorkspaceTemplateService instance made in the constructor. After a save or a successful delete,
 * the list is rebuilt from that service so the ListBox and its empty-state panel match what is
 * stored. Prompts, confirmations and results appear in small modal dialogs built in code by the
 * glass helpers, which await ShowDialog and pass the user's answer back through a
 * TaskCompletionSource. The StatusText line records the last outcome of each action, including
 * failures caught by the handlers.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using GARVARIA.UI.Services;
using GARVARIA.Application.Services;

namespace GARVARIA.UI.Views.ToolWindow;

/// <summary>
/// Template Manager Window - Save, Load, and Export Custom Strategy Templates.
/// </summary>
public partial class TemplateManagerWindow : Window
{
    /// <summary>
    /// Created once in the constructor and shared by the list refresh, save, load, export and
    /// delete paths.
    /// </summary>
    private readonly WorkspaceTemplateService _templateService;

    public TemplateManagerWindow()
    {
        // Must run first, since the named controls used below (buttons, list, status text, empty
        // state) are created by it.
        InitializeComponent();

        // Assigned before RefreshTemplatesList at the end of the constructor, which reads it.
        _templateService = new WorkspaceTemplateService();

        // Wire up events
        SaveTemplateButton.Click += OnSaveTemplateClicked;
        LoadTemplateButton.Click += OnLoadTemplateClicked;
        ExportTemplateButton.Click += OnExportTemplateClicked;
        // Double-tapping the list reuses the Load path. The AddHandler call below catches Click
        // events bubbling up from buttons inside list items, which is how the per-item delete
        // buttons reach OnListButtonClicked.
        TemplatesListBox.DoubleTapped += OnTemplateDoubleTapped;

        // Add click handlers for delete buttons in list items
        TemplatesListBox.AddHandler(Button.ClickEvent, OnListButtonClicked);

        // Load saved templates
        RefreshTemplatesList();
    }

    private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only the left button starts a window drag; other buttons have no effect here.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private void RefreshTemplatesList()
    {
        try
        {
            // The list is re-read from the service on each call, and ItemsSource is replaced
            // rather than edited in place.
            var templates = _templateService.GetSavedTemplates();
            TemplatesListBox.ItemsSource = templates;

            // Show/hide empty state
            EmptyState.IsVisible = templates.Count == 0;
            // For example, three templates give "3 template(s) found" and hide the empty state;
            // zero templates show it with "No saved templates".
            StatusText.Text = templates.Count > 0
                ? $"{templates.Count} template(s) found"
                : "No saved templates";
        }
        catch (Exception ex)
        {
            // On failure only the status line changes; the previous list and empty-state
            // visibility are left as they were.
            StatusText.Text = $"Error: {ex.Message}";
        }
    }

    private async void OnSaveTemplateClicked(object? sender, RoutedEventArgs e)
    {
        try
        {
            // The input dialog returns null when the user cancels, closes it, or types only
            // whitespace.
            var templateName = await ShowGlassInputDialogAsync(
                "💾",
                "Save Template",
                "Enter a name for this template:");

            // Blank or cancelled names stop here, before anything is saved or any message is
            // shown.
            if (string.IsNullOrWhiteSpace(templateName))
                return;

            var filePath = SaveTemplate(templateName);
            StatusText.Text = $"✅ '{templateName}' saved successfully!";
            // Refreshed after the save so the new template appears in the list before the
            // confirmation dialog opens.
            RefreshTemplatesList();

            // Show success notification
            await ShowGlassMessageDialogAsync(
                "✓",
                "Template Saved",
                $"'{templateName}' saved to My Templates.");
        }
        catch (Exception ex)
        {
            // Failures from the input dialog, the save, the refresh or the success dialog all land
            // here, and the error is shown both in the status line and in a modal dialog.
            StatusText.Text = $"❌ Save failed: {ex.Message}";

            // Show error notification
            await ShowGlassMessageDialogAsync(
                "!",
                "Error",
                $"Failed to save template:\n{ex.Message}");
        }
    }

    private async void OnLoadTemplateClicked(object? sender, RoutedEventArgs e)
    {
        // The selection check sits outside the try, so a missing selection only warns and never
        // reaches the error dialog.
        if (TemplatesListBox.SelectedItem is not TemplateFileInfo selectedTemplate)
        {
            StatusText.Text = "⚠️ Please select a template to load";

            await ShowGlassMessageDialogAsync(
                "⚠",
                "No Selection",
                "Please select a template from the list to load.");
            return;
        }

        try
        {
            // Confirm overwrite
            var confirm = await ShowGlassConfirmDialogAsync(
                "⚠",
                "Load Template",
                $"Load '{selectedTemplate.Name}'?\n\nThis will replace your current strategy setup.");

            // Cancel, the title-bar ✕ and any other way of closing the dialog all give false,
            // leaving the current setup untouched.
            if (!confirm)
                return;

            // Awaited before the success message, so a failing restore jumps to the catch and the
            // window stays open.
            await LoadTemplateAsync(selectedTemplate.Path);
            StatusText.Text = $"✅ '{selectedTemplate.Name}' loaded successfully!";

            // Show success and close
            await ShowGlassMessageDialogAsync(
                "✓",
                "Template Loaded",
                $"'{selectedTemplate.Name}' is now active.");
            // The manager closes only after a successful load, and only once the user has
            // dismissed the success dialog.
            Close();
        }
        catch (Exception ex)
        {
            StatusText.Text = $"❌ Load failed: {ex.Message}";

            await ShowGlassMessageDialogAsync(
                "!",
                "Error",
                $"Failed to load template:\n{ex.Message}");
        }
    }

    /// <summary>A template of the workspace as it is now (its chart windows), under the given name.</summary>
    public string SaveTemplate(string name) =>
        _templateService.SaveCurrentAsTemplate(name, WorkspaceTemplateCollector.CollectCurrentWorkspace());

    /// <summary>
    /// Makes the template the saved state and brings its charts up in the running window, the way
    /// the program restores its workspace at start (charts already open stay as they are).
    /// </summary>
    public async Task LoadTemplateAsync(string path)
    {
        // Reads the template file through the service and takes its stored workspace state; a
        // template without one returns here and restores nothing.
        var workspace = _templateService.LoadTemplateFromFile(path).Settings.WorkspaceState;
        if (workspace == null)
            return;
        // MDI charts are restored and awaited before detached windows, so the two restores never
        // overlap.
        await MdiChartService.Instance.RestoreMdiWindowsAsync(workspace.MdiWindows);
        await MdiChartService.Instance.RestoreDetachedWindowsAsync(workspace.DetachedWindows);
    }

    private async void OnExportTemplateClicked(object? sender, RoutedEventArgs e)
    {
        try
        {
            // The storage provider supplies the save file picker; without one, export stops with a
            // status message.
            var storageProvider = StorageProvider;
            if (storageProvider == null)
            {
                StatusText.Text = "⚠️ Export not available";
                return;
            }

            // Create a template from current settings
            var template = _templateService.LoadCurrentSettings();
            // Blank fields get fixed defaults and filled ones are trimmed. For example, a Name of
            // "  Trend  " becomes "Trend", and an empty Author becomes "Template Author". These
            // changes are made on the object read from the current settings before it is
            // serialised.
            template.Name = string.IsNullOrWhiteSpace(template.Name) 
                ? $"VE Strategy Template" 
                : template.Name.Trim();
            template.Author = string.IsNullOrWhiteSpace(template.Author)
                ? "Template Author"
                : template.Author.Trim();
            template.Description = string.IsNullOrWhiteSpace(template.Description)
                ? "Exported from GARVARIA VE Strategy Lab"
                : template.Description.Trim();

            // JSON content from template
            var jsonContent = JsonSerializer.Serialize(template, new JsonSerializerOptions 
            { 
                WriteIndented = true 
            });

            // Ask user where to save
            var filePickerOptions = new FilePickerSaveOptions
            {
                Title = "Export Template",
                DefaultExtension = "json",
                SuggestedFileName = $"{template.Name.Replace(" ", "_")}.json",
                FileTypeChoices = new[]
                {
                    new FilePickerFileType("JSON Template")
                    {
                        Patterns = new[] { "*.json" }
                    }
                }
            };

            // The JSON is built before the picker opens, so a serialisation error surfaces before
            // the user chooses a file. The suggested name replaces spaces with underscores, so "VE
            // Strategy Template" gives "VE_Strategy_Template.json".
            var file = await storageProvider.SaveFilePickerAsync(filePickerOptions);

            // A null file means the user dismissed the picker, and nothing is written.
            if (file != null)
            {
                // The two await using declarations dispose in reverse order: the writer first,
                // then the stream it wraps.
                await using var stream = await file.OpenWriteAsync();
                await using var writer = new StreamWriter(stream);
                await writer.WriteAsync(jsonContent);
                // Flushed explicitly so the buffered text reaches the stream before the writer and
                // stream are disposed.
                await writer.FlushAsync();

                StatusText.Text = $"✅ Template exported successfully!";
                ToastService.Instance.ShowInfo("GARVARIA VE: Template list refreshed", "Templates");
            }
            else
            {
                StatusText.Text = "Export cancelled";
            }
        }
        catch (Exception ex)
        {
            // Picker, write and serialisation errors all end here with a status line and an error
            // dialog.
            StatusText.Text = $"❌ Export failed: {ex.Message}";
            await ShowGlassMessageDialogAsync(
                "!",
                "Error",
                $"Failed to export template:\n{ex.Message}");
        }
    }

    /// <summary>
    /// Skipped while the Load button is disabled. Otherwise the Load handler runs with a fresh
    /// RoutedEventArgs and does its own selection check, so a double-tap with nothing selected
    /// shows the No Selection warning.
    /// </summary>
    private async void OnTemplateDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Same as Load button
        if (LoadTemplateButton.IsEnabled)
        {
            OnLoadTemplateClicked(sender, new RoutedEventArgs());
        }
    }

    private void OnListButtonClicked(object? sender, RoutedEventArgs e)
    {
        // Handle Delete button clicks from list items
        if (e.Source is Button button)
        {
            // Any button inside the list whose Tag is a string is treated as a delete button. The
            // tag is used as the template's file path, and its file name without extension as the
            // display name, so a tag ending "Trend.json" shows as 'Trend'.
            var tag = button.Tag as string;

            if (tag != null)
            {
                // Delete button was clicked
                var name = Path.GetFileNameWithoutExtension(tag);
                // The list is refreshed only when the service reports success; on failure the list
                // stays as it was and only the status line changes.
                if (_templateService.DeleteTemplate(tag))
                {
                    StatusText.Text = $"🗑️ '{name}' deleted.";
                    RefreshTemplatesList();
                }
                else
                {
                    StatusText.Text = $"❌ Failed to delete '{name}'.";
                }
            }
        }
    }

    #region Glass Dialog Helpers

    /// <summary>
    /// Creates a styled glass-themed dialog window.
    /// </summary>
    private Window CreateGlassDialog(string icon, string title, double width, double height, Panel content)
    {
        // BorderOnly drops the system title bar, so the drawn title bar below supplies dragging
        // and the close button. The transparent background lets the rounded shell show instead of
        // a square window.
        var dialog = new Window
        {
            Width = width,
            // The content (title, fields, buttons) decides the height; the given height is the least.
            MinHeight = height,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            SystemDecorations = SystemDecorations.BorderOnly,
            Background = Brushes.Transparent,
            TransparencyLevelHint = new[] { WindowTransparencyLevel.AcrylicBlur },
            ExtendClientAreaToDecorationsHint = true,
            Title = title
        };

        // Rounded title bar
        var titleBar = new Border
        {
            CornerRadius = new Avalonia.CornerRadius(18, 18, 0, 0),
            Padding = new Thickness(18, 12),
            Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.Parse("#E0EAF6"), 0),
                    new GradientStop(Color.Parse("#D4DEF0"), 0.4),
                    new GradientStop(Color.Parse("#C8D4EC"), 0.7),
                    new GradientStop(Color.Parse("#BCC8E4"), 1)
                }
            }
        };
        // The same left-button-only drag as the main window, applied to the dialog.
        titleBar.PointerPressed += (_, ev) =>
        {
            if (ev.GetCurrentPoint(dialog).Properties.IsLeftButtonPressed)
                dialog.BeginMoveDrag(ev);
        };

        // Icon indicator (indigo circle)
        var iconIndicator = new Border
        {
            Width = 36,
            Height = 36,
            CornerRadius = new Avalonia.CornerRadius(10),
            Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center,
            BorderBrush = new SolidColorBrush(Color.Parse("#55FFFFFF"), 1.0),
            BorderThickness = new Avalonia.Thickness(1.2),
            Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.Parse("#5C6BC0"), 0),
                    new GradientStop(Color.Parse("#3949AB"), 1)
                }
            },
            Effect = new DropShadowEffect
            {
                Color = Color.Parse("#3949AB"),
                OffsetX = 0,
                OffsetY = 4,
                BlurRadius = 12,
                Opacity = 0.35
            },
            Child = new TextBlock
            {
                Text = icon,
                FontSize = 16,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };

        var titleText = new TextBlock
        {
            Text = title,
            FontFamily = new FontFamily("Manrope"),
            FontSize = 15,
            FontWeight = FontWeight.Bold,
            Foreground = new SolidColorBrush(Color.Parse("#1C1C2E"), 1.0),
            VerticalAlignment = VerticalAlignment.Center
        };

        // Close button
        var closeBtn = new Button
        {
            Background = new SolidColorBrush(Color.Parse("#22000000"), 1.0),
            Width = 24,
            Height = 24,
            CornerRadius = new Avalonia.CornerRadius(12),
            Padding = new Thickness(0),
            BorderThickness = new Avalonia.Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
            Content = new TextBlock
            {
                Text = "✕",
                FontSize = 10,
                Foreground = new SolidColorBrush(Color.Parse("#555"), 1.0),
                HorizontalAlignment = HorizontalAlignment.Center
            }
        };
        // Closing here lets ShowDialog return, and each dialog helper then falls back to its
        // cancel result.
        closeBtn.Click += (_, _) => dialog.Close();

        // The icon and close button take their own width and the title takes the rest, which
        // pushes the close button to the right edge.
        var titleGrid = new Grid
        {
            ColumnDefinitions = ColumnDefinitions.Parse("Auto,*,Auto")
        };
        Grid.SetColumn(iconIndicator, 0);
        Grid.SetColumn(titleText, 1);
        Grid.SetColumn(closeBtn, 2);
        titleGrid.Children.Add(iconIndicator);
        titleGrid.Children.Add(titleText);
        titleGrid.Children.Add(closeBtn);

        titleBar.Child = titleGrid;

        // Row numbers are attached before both elements are added to the shell's two-row grid: the
        // title bar in the Auto row and the content in the star row.
        Grid.SetRow(titleBar, 0);
        Grid.SetRow(content, 1);

        // Glass window shell
        var glassWindow = new Border
        {
            Background = new SolidColorBrush(Color.Parse("#E8F0F4F8"), 1.0),
            BorderBrush = new SolidColorBrush(Color.Parse("#88FFFFFF"), 1.0),
            BorderThickness = new Avalonia.Thickness(1.2),
            CornerRadius = new Avalonia.CornerRadius(18),
            Effect = new DropShadowEffect
            {
                Color = Color.Parse("#2A3A5C"),
                OffsetX = 0,
                OffsetY = 16,
                BlurRadius = 48,
                Opacity = 0.28
            },
            Margin = new Thickness(4),
            Child = new Grid
            {
                RowDefinitions = RowDefinitions.Parse("Auto,*"),
                Children =
                {
                    titleBar,
                    content
                }
            }
        };

        // Acrylic backdrop
        var acrylic = new ExperimentalAcrylicBorder
        {
            IsHitTestVisible = false,
            CornerRadius = new Avalonia.CornerRadius(18),
            Margin = new Thickness(4),
            Material = new ExperimentalAcrylicMaterial
            {
                BackgroundSource = AcrylicBackgroundSource.Digger,
                TintColor = Color.Parse("#E8EDF5"),
                TintOpacity = 0.88,
                MaterialOpacity = 0.78
            }
        };

        // Inner glow border
        var innerGlow = new Border
        {
            Background = Brushes.Transparent,
            BorderThickness = new Avalonia.Thickness(0, 1.5, 0, 0),
            BorderBrush = new SolidColorBrush(Color.Parse("#60FFFFFF"), 1.0),
            CornerRadius = new Avalonia.CornerRadius(18),
            IsHitTestVisible = false,
            Margin = new Thickness(4)
        };

        // Children draw in order, so the acrylic backdrop sits behind the shell and the glow line
        // on top. Both extra layers ignore hit testing, so clicks reach the shell, and all three
        // share the 4-pixel margin and 18 corner radius so they line up.
        var root = new Panel();
        root.Children.Add(acrylic);
        root.Children.Add(glassWindow);
        root.Children.Add(innerGlow);

        dialog.Content = root;

        return dialog;
    }

    /// <summary>
    /// Creates a styled glass-themed button.
    /// </summary>
    private Button CreateGlassButton(string text, bool primary)
    {
        // Primary buttons get the indigo gradient, white bold text and no border; secondary ones
        // get a pale fill, dark text and a thin border. MinWidth keeps short labels such as "OK"
        // at least 90 wide.
        var button = new Button
        {
            Content = text,
            MinWidth = 90,
            Height = 34,
            CornerRadius = new Avalonia.CornerRadius(10),
            Padding = new Thickness(16, 0),
            BorderThickness = new Avalonia.Thickness(primary ? 0 : 1),
            BorderBrush = primary ? null : new SolidColorBrush(Color.Parse("#40B0C0D0"), 1.0),
            Foreground = primary ? Brushes.White : new SolidColorBrush(Color.Parse("#3A4A6C"), 1.0),
            Background = primary ? new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.Parse("#5C6BC0"), 0),
                    new GradientStop(Color.Parse("#3949AB"), 1)
                }
            } : new SolidColorBrush(Color.Parse("#C0FFFFFF"), 1.0),
            FontFamily = new FontFamily("Manrope"),
            FontSize = 11,
            FontWeight = primary ? FontWeight.Bold : FontWeight.SemiBold,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand)
        };

        return button;
    }

    /// <summary>
    /// Shows a glass-themed input dialog and returns the entered value.
    /// </summary>
    private async Task<string?> ShowGlassInputDialogAsync(string icon, string title, string message, string defaultValue = "")
    {
        // The message is used both as the label above the box and as the watermark inside the
        // empty box.
        var textBox = new TextBox
        {
            Watermark = message,
            Text = defaultValue,
            FontFamily = new FontFamily("Manrope"),
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.Parse("#3A4A6C"), 1.0),
            Background = new SolidColorBrush(Color.Parse("#D8FFFFFF"), 1.0),
            BorderBrush = new SolidColorBrush(Color.Parse("#40C0D0E8"), 1.0),
            CornerRadius = new Avalonia.CornerRadius(8),
            Padding = new Thickness(12, 10),
            Height = 40
        };

        var okButton = CreateGlassButton("Save", true);
        var cancelButton = CreateGlassButton("Cancel", false);

        var buttonPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 10,
            Margin = new Thickness(0, 14, 0, 0)
        };
        // Cancel is added first, so it sits to the left of Save.
        buttonPanel.Children.Add(cancelButton);
        buttonPanel.Children.Add(okButton);

        TextBlock label = new TextBlock
        {
            Text = message,
            Foreground = new SolidColorBrush(Color.Parse("#3A4A6C"), 1.0),
            FontFamily = new FontFamily("Manrope"),
            FontSize = 12
        };

        var content = new StackPanel
        {
            Spacing = 8,
            Margin = new Thickness(18),
            Children =
            {
                label,
                textBox,
                buttonPanel
            }
        };

        // The width is fixed at 340 and CanResize is false; the height grows from 160 to fit the
        // content.
        var dialog = CreateGlassDialog(icon, title, 340, 160, content);

        // Completed by whichever path ends the dialog first; later TrySetResult calls do nothing
        // once a result is set.
        var tcs = new TaskCompletionSource<string?>();

        okButton.Click += (_, _) =>
        {
            // Whitespace-only input is reported as null, so callers see one value for both
            // "cancelled" and "nothing typed". The text is returned untrimmed. The result is set
            // before Close, whose ShowDialog continuation sets the fallback null.
            tcs.TrySetResult(string.IsNullOrWhiteSpace(textBox.Text) ? null : textBox.Text);
            dialog.Close();
        };

        cancelButton.Click += (_, _) =>
        {
            // Cancel sets null after closing; since the fallback after ShowDialog is also null,
            // the order makes no difference here.
            dialog.Close();
            tcs.TrySetResult(null);
        };

        await dialog.ShowDialog(this);
        // Covers closing through the title-bar ✕ or the system, where no button set a result.
        tcs.TrySetResult(null);
        return await tcs.Task;
    }

    /// <summary>
    /// Shows a glass-themed confirmation dialog.
    /// </summary>
    private async Task<bool> ShowGlassConfirmDialogAsync(string icon, string title, string message)
    {
        var textBlock = new TextBlock
        {
            Text = message,
            Foreground = new SolidColorBrush(Color.Parse("#2A3A5C"), 1.0),
            FontFamily = new FontFamily("Manrope"),
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 16)
        };

        // The OK button is labelled "Load", matching the only caller in this window.
        var okButton = CreateGlassButton("Load", true);
        var cancelButton = CreateGlassButton("Cancel", false);

        var buttonPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 10
        };
        buttonPanel.Children.Add(cancelButton);
        buttonPanel.Children.Add(okButton);

        var content = new StackPanel
        {
            Margin = new Thickness(18),
            Children =
            {
                textBlock,
                buttonPanel
            }
        };

        var dialog = CreateGlassDialog(icon, title, 400, 180, content);

        var tcs = new TaskCompletionSource<bool>();

        okButton.Click += (_, _) =>
        {
            // True is set before Close so the false fallback after ShowDialog cannot replace it.
            tcs.TrySetResult(true);
            dialog.Close();
        };

        cancelButton.Click += (_, _) =>
        {
            dialog.Close();
            tcs.TrySetResult(false);
        };

        await dialog.ShowDialog(this);
        // Any close that was not the Load button, including the ✕, yields false.
        tcs.TrySetResult(false);
        return await tcs.Task;
    }

    /// <summary>
    /// Shows a glass-themed message dialog with OK button.
    /// </summary>
    private async Task ShowGlassMessageDialogAsync(string icon, string title, string message)
    {
        var textBlock = new TextBlock
        {
            Text = message,
            Foreground = new SolidColorBrush(Color.Parse("#2A3A5C"), 1.0),
            FontFamily = new FontFamily("Manrope"),
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 16)
        };

        var okButton = CreateGlassButton("OK", true);

        var buttonPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 10
        };
        buttonPanel.Children.Add(okButton);

        var content = new StackPanel
        {
            Margin = new Thickness(18),
            Children =
            {
                textBlock,
                buttonPanel
            }
        };

        // The title-bar ✕ also closes this dialog, without going through the OK handler.
        var dialog = CreateGlassDialog(icon, title, 360, 160, content);

        var tcs = new TaskCompletionSource<bool>();

        okButton.Click += (_, _) =>
        {
            dialog.Close();
            tcs.SetResult(true);
        };

        // Returns once the dialog closes by either route, so callers that await it wait until the
        // user dismisses it.
        await dialog.ShowDialog(this);
    }

    #endregion
}
