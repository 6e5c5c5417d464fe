/*
 * Blocks typed and pasted text that contains anything outside printable ASCII plus tab, carriage
 * return and line feed, across the whole application. Register installs two class handlers once. A
 * tunnelling text-input handler on each TopLevel sees input before the focused control does. A
 * paste handler on each TextBox cancels the built-in paste, reads the clipboard asynchronously and
 * inserts the text only if every character passes.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace GARVARIA.UI.Helpers;

/// <summary>
/// Restricts text input and clipboard paste to printable English (ASCII) characters.
/// </summary>
public static class EnglishOnlyTextInputFilter
{
    private static bool _registered;

    public static void Register()
    {
        // Repeat calls return here, so each filter is installed only once.
        if (_registered)
            return;
        _registered = true;

        InputElement.TextInputEvent.AddClassHandler<TopLevel>(
            OnTextInput, RoutingStrategies.Tunnel);
        TextBox.PastingFromClipboardEvent.AddClassHandler<TextBox>(
            OnPastingFromClipboard, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    /// <summary>
    /// Printable ASCII only (U+0020–U+007E) plus tab, carriage return and line feed.
    /// Any other character is rejected.
    /// </summary>
    private static bool IsEnglishOnly(string text)
    {
        foreach (var ch in text)
        {
            switch (ch)
            {
                case '\r':
                case '\n':
                case '\t':
                    continue;
            }

            if (ch < ' ' || ch > '~')
                return false;
        }

        return true;
    }

    private static void OnTextInput(TopLevel topLevel, TextInputEventArgs e)
    {
        var text = e.Text;
        if (string.IsNullOrEmpty(text) || IsEnglishOnly(text))
            return;

        // The whole chunk is dropped, not just the bad characters: a single input "aé" inserts
        // nothing.
        e.Text = string.Empty;
        e.Handled = true;
    }

    private static void OnPastingFromClipboard(TextBox textBox, RoutedEventArgs e)
    {
        // Defer insertion: read clipboard async, then paste only when fully in-scope.
        e.Handled = true;
        _ = PasteEnglishOnlyAsync(textBox);
    }

    private static async Task PasteEnglishOnlyAsync(TextBox textBox)
    {
        try
        {
            var clipboard = TopLevel.GetTopLevel(textBox)?.Clipboard;
            if (clipboard == null)
                return;

            var text = await clipboard.GetTextAsync();
            if (string.IsNullOrEmpty(text) || !IsEnglishOnly(text))
                return;

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Checked after the clipboard read, since the box may have changed state while it
                // was awaited.
                if (textBox.IsReadOnly || !textBox.IsEnabled)
                    return;

                if (!textBox.AcceptsReturn)
                {
                    // Single-line boxes keep only the text before the first line break. For
                    // example, "abc" followed by a newline and "def" pastes as "abc", while text
                    // that starts with a newline leaves nothing.
                    var lineBreak = text.IndexOfAny(new[] { '\r', '\n' });
                    if (lineBreak >= 0)
                        text = text[..lineBreak];
                }

                if (text.Length == 0)
                    return;

                // Assigning SelectedText replaces the current selection, or inserts at the caret
                // when nothing is selected.
                textBox.SelectedText = text;
            });
        }
        catch
        {
            // Clipboard unavailable — nothing to paste; input was already blocked.
        }
    }
}
