using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace GARVARIA.UI.Services;

/// <summary>
/// Keeps plain-text entry English-only at the Avalonia input-pipeline layer.
/// Keystrokes and clipboard pastes of every TextBox are routed through here:
/// typed characters outside ASCII are rejected, and non-ASCII clipboard
/// content is dropped entirely.
/// The text-input handler is installed on TopLevel at the Tunnel stage, so it
/// sees keystrokes before they reach the TextBox; the paste handler listens at
/// the Bubble stage, the only stage on which that event is routed.
/// </summary>
public static class EnglishOnlyInputFilter
{
    private static bool _installed;

    public static void Install()
    {
        // Repeated calls return here, so each class handler is registered once.
        if (_installed)
        {
            return;
        }

        _installed = true;

        InputElement.TextInputEvent.AddClassHandler<TopLevel>(
            OnTextInput,
            RoutingStrategies.Tunnel,
            handledEventsToo: false);

        TextBox.PastingFromClipboardEvent.AddClassHandler<TopLevel>(
            OnPastingFromClipboard,
            RoutingStrategies.Bubble,
            handledEventsToo: false);
    }

    private static void OnTextInput(TopLevel _, TextInputEventArgs e)
    {
        // Text is checked whole, so one non-ASCII character blocks the entire input string.
        if (!IsEnglishOnly(e.Text))
        {
            e.Handled = true;
        }
    }

    private static void OnPastingFromClipboard(TopLevel top, RoutedEventArgs e)
    {
        if (e.Source is not TextBox textBox)
        {
            return;
        }

        var clipboard = top.Clipboard;
        if (clipboard is null)
        {
            return;
        }

        // Suppress the default paste, then do our own.
        e.Handled = true;

        // The default paste is already suppressed, so if reading the clipboard fails the field
        // stays unchanged.
        Dispatcher.UIThread.InvokeAsync(async () =>
        {
            try
            {
                var text = await clipboard.GetTextAsync();
                // Empty clipboard text or any character above 0x7F drops the whole paste; nothing
                // is partly inserted.
                if (string.IsNullOrEmpty(text) || !IsEnglishOnly(text))
                {
                    return;
                }

                InsertIntoTextBox(textBox, text);
            }
            catch
            {
                // Clipboard may be unavailable; swallow.
            }
        });
    }

    private static void InsertIntoTextBox(TextBox textBox, string text)
    {
        if (textBox.IsReadOnly || !textBox.IsEnabled)
        {
            return;
        }

        // A null Text is treated as empty, so the splice below always has a string to cut.
        var current = textBox.Text ?? string.Empty;
        // Min/Max order the ends so a backward selection works; the clamp keeps stale indices
        // inside the current text.
        var selectionStart = Math.Clamp(Math.Min(textBox.SelectionStart, textBox.SelectionEnd), 0, current.Length);
        var selectionEnd = Math.Clamp(Math.Max(textBox.SelectionStart, textBox.SelectionEnd), 0, current.Length);

        // Single-line fields: paste flattens newlines to spaces.
        if (!textBox.AcceptsReturn)
        {
            // Removing CR first turns a CRLF pair into one space, not two.
            text = text.Replace("\r", string.Empty).Replace("\n", " ");
        }

        // Respect MaxLength where set.
        if (textBox.MaxLength > 0)
        {
            // Room counts the selected characters as freed, since the paste replaces them. With
            // MaxLength 10, text of 8 and 3 selected, room is 5.
            var room = textBox.MaxLength - (current.Length - (selectionEnd - selectionStart));
            if (room <= 0)
            {
                return;
            }

            if (text.Length > room)
            {
                text = text[..room];
            }
        }

        textBox.Text = string.Concat(
            current.AsSpan(0, selectionStart),
            text,
            current.AsSpan(selectionEnd));

        // The caret goes right after the inserted text, which may have been cut to fit MaxLength.
        var caret = selectionStart + text.Length;
        textBox.SelectionStart = caret;
        textBox.SelectionEnd = caret;
        textBox.CaretIndex = caret;
    }

    private static bool IsEnglishOnly(string text)
    {
        // Null or empty text counts as English-only, so such input events pass through.
        if (string.IsNullOrEmpty(text))
        {
            return true;
        }

        foreach (var ch in text)
        {
            if (ch > 0x7F)
            {
                return false;
            }
        }

        return true;
    }
}
