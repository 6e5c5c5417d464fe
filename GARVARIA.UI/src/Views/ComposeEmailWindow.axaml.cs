/*
 * Code-behind for an Avalonia window that composes a new mail or a reply around a
 * ComposeEmailViewModel used as DataContext. The constructors build the view model, and OnLoaded
 * then re-reads it from DataContext, wires the body TextBox to the character counter and the view
 * model's PropertyChanged to bold/italic sync, and picks the initial focus. Toolbar handlers edit
 * the view model's BodyText rather than the control's text, mostly through InsertTextAtCaret, and
 * set alignment on the TextBox directly. Send waits for the view model and closes the window only
 * when it reports success.
 */
using Avalonia.Controls;
using Avalonia.Input;
using GARVARIA.UI.ViewModels;
using System;
using System.Threading.Tasks;

namespace GARVARIA.UI.Views;

public partial class ComposeEmailWindow : Window
{
    /// <summary>
    /// Set by the parameterized constructors and overwritten in OnLoaded from DataContext; when it
    /// is null, every handler that checks it returns without doing anything.
    /// </summary>
    private ComposeEmailViewModel? _viewModel;

    public ComposeEmailWindow()
    {
        InitializeComponent();
        // The other constructors chain through this one, so each of them gets the Loaded hookup,
        // which is deferred until named controls and DataContext are in place.
        Loaded += OnLoaded;
    }

    /// <summary>
    /// A null or empty subject leaves the view model's own default subject unchanged.
    /// </summary>
    public ComposeEmailWindow(string? defaultSubject = null) : this()
    {
        _viewModel = new ComposeEmailViewModel();
        if (!string.IsNullOrEmpty(defaultSubject))
        {
            _viewModel.Subject = defaultSubject;
        }
        DataContext = _viewModel;
    }

    public ComposeEmailWindow(ulong replyToMailId, string originalSubject, string originalBody) : this()
    {
        _viewModel = new ComposeEmailViewModel();
        _viewModel.InitializeReply(replyToMailId, originalSubject, originalBody);
        DataContext = _viewModel;
        Title = "Reply Email";
    }

    private void OnLoaded(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Re-read so that a DataContext assigned from outside after construction is the one the
        // handlers use.
        _viewModel = DataContext as ComposeEmailViewModel;

        // Subscribe to text changed for character count
        if (BodyTextBox != null)
        {
            // Fires for typed edits and for the toolbar inserts below, since both change the body
            // text.
            BodyTextBox.TextChanged += (s, args) =>
            {
                UpdateCharCount();
            };
        }

        // Subscribe to ViewModel property changes for formatting sync
        if (_viewModel != null)
        {
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        }

        // Focus on subject field if empty, otherwise focus on body
        if (_viewModel != null && string.IsNullOrWhiteSpace(_viewModel.Subject))
        {
            // A whitespace-only subject counts as empty here; with no view model at all, the else
            // branch focuses the body.
            var subjectBox = this.FindControl<TextBox>("SubjectTextBox");
            subjectBox?.Focus();
        }
        else
        {
            BodyTextBox?.Focus();
        }
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Sync formatting properties to the body text box
        if (BodyTextBox == null || _viewModel == null) return;

        // Only bold and italic are mirrored onto the TextBox in this handler; other property
        // changes are ignored here.
        switch (e.PropertyName)
        {
            case nameof(ComposeEmailViewModel.IsBold):
                BodyTextBox.FontWeight = _viewModel.IsBold ? Avalonia.Media.FontWeight.Bold : Avalonia.Media.FontWeight.Normal;
                break;
            case nameof(ComposeEmailViewModel.IsItalic):
                BodyTextBox.FontStyle = _viewModel.IsItalic ? Avalonia.Media.FontStyle.Italic : Avalonia.Media.FontStyle.Normal;
                break;
        }
    }

    private void UpdateCharCount()
    {
        if (CharCountLabel != null && _viewModel != null)
        {
            // Counts UTF-16 chars; N0 adds culture group separators, e.g. 1234 shows as "1,234
            // characters" under en-US.
            var count = _viewModel.BodyText?.Length ?? 0;
            CharCountLabel.Text = $"{count:N0} characters";
        }
    }

    private void InsertTextAtCaret(string text)
    {
        if (BodyTextBox == null || _viewModel == null) return;

        int caretIndex = BodyTextBox.CaretIndex;
        var currentText = _viewModel.BodyText ?? string.Empty;

        // Example: body "abc", caret 1, text "XY" gives "aXYbc" with the caret at 3. A caret
        // outside 0..Length appends instead and leaves the caret where it was.
        if (caretIndex >= 0 && caretIndex <= currentText.Length)
        {
            _viewModel.BodyText = currentText.Insert(caretIndex, text);
            BodyTextBox.CaretIndex = caretIndex + text.Length;
        }
        else
        {
            _viewModel.BodyText = currentText + text;
        }

        // Clicking a toolbar button takes focus away from the body, so it is handed back.
        BodyTextBox.Focus();
    }

    private void ClearFormatting_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_viewModel == null) return;
        _viewModel.IsBold = false;
        _viewModel.IsItalic = false;
        _viewModel.IsUnderline = false;
        _viewModel.IsStrikethrough = false;
        // Resets to fixed defaults. Bold and italic reach the TextBox only if the view model
        // raises PropertyChanged; alignment is pushed directly.
        _viewModel.SelectedFontFamily = "Manrope";
        _viewModel.SelectedFontSize = 11;
        _viewModel.TextAlignment = "Left";
        _viewModel.LineSpacing = 1.5;
        if (BodyTextBox != null)
        {
            BodyTextBox.TextAlignment = Avalonia.Media.TextAlignment.Left;
        }
    }

    private async void OnSendClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_viewModel == null) return;

        try
        {
            // A false result keeps the window open, and exceptions are swallowed so this async
            // void handler cannot crash the app.
            var success = await _viewModel.SendEmailAsync();
            if (success)
            {
                // Close window after a short delay
                await Task.Delay(1500);
                // Runs 1.5 seconds after a successful send.
                Close();
            }
        }
        catch (Exception)
        {
        }
    }

    private void OnDiscardClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Close();
    }

    private void AlignLeft_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_viewModel != null)
        {
            _viewModel.TextAlignment = "Left";
            if (BodyTextBox != null)
                BodyTextBox.TextAlignment = Avalonia.Media.TextAlignment.Left;
        }
    }

    private void AlignCenter_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_viewModel != null)
        {
            _viewModel.TextAlignment = "Center";
            if (BodyTextBox != null)
                BodyTextBox.TextAlignment = Avalonia.Media.TextAlignment.Center;
        }
    }

    private void AlignRight_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_viewModel != null)
        {
            _viewModel.TextAlignment = "Right";
            if (BodyTextBox != null)
                BodyTextBox.TextAlignment = Avalonia.Media.TextAlignment.Right;
        }
    }

    private void InsertBulletList_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        InsertTextAtCaret("\n• ");
    }

    private void InsertNumberedList_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var currentText = _viewModel?.BodyText ?? string.Empty;

        // Find the number of the last numbered line
        var lines = currentText.Split('\n');
        int lastNumber = 0;
        // Scans lines from the end for one whose trimmed text is digits followed by a dot. For "1.
        // a\n2. b" it finds 2 and inserts "\n3. ". A line like "3x. b" fails TryParse and the scan
        // continues upward; with no match it inserts "\n1. ".
        for (int i = lines.Length - 1; i >= 0; i--)
        {
            var trimmed = lines[i].TrimStart();
            if (trimmed.Length > 0 && char.IsDigit(trimmed[0]))
            {
                var dotIndex = trimmed.IndexOf('.');
                if (dotIndex > 0 && int.TryParse(trimmed.Substring(0, dotIndex), out int num))
                {
                    lastNumber = num;
                    break;
                }
            }
        }

        InsertTextAtCaret($"\n{lastNumber + 1}. ");
    }

    private void IncreaseIndent_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Inserts at the caret, not at the line start, so DecreaseIndent can undo it only when the
        // spaces begin the line.
        InsertTextAtCaret("    "); // 4 spaces for indent
    }

    private void DecreaseIndent_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (BodyTextBox == null || _viewModel == null) return;

        int caretIndex = BodyTextBox.CaretIndex;
        var currentText = _viewModel.BodyText ?? string.Empty;

        // Find the beginning of the current line
        int lineStart = currentText.LastIndexOf('\n', System.Math.Max(0, caretIndex - 1)) + 1;
        // lineStart is one past the last '\n' before the caret, or 0 if there is none. Example:
        // "ab\n    cd" with the caret at 9 gives lineStart 3; the four spaces are removed, giving
        // "ab\ncd" with the caret at max(3, 5) = 5.
        if (lineStart < currentText.Length)
        {
            var lineText = currentText.Substring(lineStart);
            if (lineText.StartsWith("    "))
            {
                _viewModel.BodyText = currentText.Remove(lineStart, 4);
                BodyTextBox.CaretIndex = System.Math.Max(lineStart, caretIndex - 4);
            }
        }

        BodyTextBox.Focus();
    }

    private void InsertSignature_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Try to get the email from saved credentials
        var (email, _) = GARVARIA.Infrastructure.Services.AuthenticationService.Instance.GetCredentials();
        // The stored email is used as the display name, falling back to "Trader" when it is null
        // or empty.
        var senderName = !string.IsNullOrEmpty(email) ? email : "Trader";
        var signature = $"\n\n──────────────────\nBest regards,\n{senderName}\nMeridian Platform";
        InsertTextAtCaret(signature);
    }

    private void InsertTemplate_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The labelled fields are inserted blank for the user to fill in.
        var template = "Dear Support Team,\n\nI would like to inquire about:\n\nAccount Number: \nSubject: \nDetails: \n\nThank you for your assistance.\n\nBest regards";
        InsertTextAtCaret(template);
    }

    private void InsertHorizontalRule_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The surrounding newlines put the rule on its own line even when the caret is mid-line.
        InsertTextAtCaret("\n━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━\n");
    }
}
