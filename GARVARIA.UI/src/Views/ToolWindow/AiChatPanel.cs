/*
 * Runs the AI chat panel: an ObservableCollection of turns, shown by a ListBox, is both the
 * visible conversation and the history sent with each request. Enter or Send calls SendAsync,
 * which appends the question, passes the whole list to AiChatService and appends the reply. The
 * single _pending token source also acts as the in-flight guard, so only one request runs at a
 * time. The settings row is built once, starts hidden and is toggled by ⚙. Its Save refreshes the
 * configuration hint.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using GARVARIA.UI.Services.AiAssistant;

namespace GARVARIA.UI.Views.ToolWindow;

/// <summary>
/// The AI chat column at the right of the main window: the conversation about the active chart,
/// an input line, and a settings row (provider, model, token) behind the ⚙ button. Shown and hidden
/// by the menu's AI pill and the toolbar's AI button through AiChatPanelService.
/// </summary>
public class AiChatPanel : UserControl
{
    /// <summary>
    /// The Clear button empties this collection, so later requests carry no earlier history.
    /// </summary>
    private readonly ObservableCollection<AiChatTurn> _turns = new();
    /// <summary>
    /// The service receives a delegate rather than a snapshot, so it can capture the active chart
    /// at request time instead of once at construction.
    /// </summary>
    private readonly AiChatService _chat = new(() => ChartAiSnapshotProvider.TryCapture());
    private readonly TextBox _input;
    private readonly Button _send;
    private readonly TextBlock _status;
    private readonly Control _settings;
    private readonly ListBox _list;
    /// <summary>
    /// Non-null exactly while a request is in flight; SendAsync refuses to start another until
    /// finally clears it.
    /// </summary>
    private CancellationTokenSource? _pending;

    public AiChatPanel()
    {
        // With recycling off, each turn gets its own control from BuildTurn.
        _list = new ListBox
        {
            ItemsSource = _turns,
            ItemTemplate = new FuncDataTemplate<AiChatTurn>((turn, _) => BuildTurn(turn), supportsRecycling: false)
        };

        _input = new TextBox { Watermark = "Ask about the active chart...", AcceptsReturn = false, TextWrapping = TextWrapping.Wrap };
        _input.KeyDown += (_, e) =>
        {
            // Only a bare Enter sends. Marking the event handled stops further key processing, and
            // AcceptsReturn is false, so no newline is inserted.
            if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None)
            {
                e.Handled = true;
                SendAsync();
            }
        };
        _send = new Button { Content = "Send", Padding = new Thickness(12, 4) };
        _send.Click += (_, _) => SendAsync();
        _status = new TextBlock { FontSize = 11, Opacity = 0.7, TextWrapping = TextWrapping.Wrap };

        var settingsButton = new Button { Content = "⚙", Padding = new Thickness(6, 2) };
        var clearButton = new Button { Content = "Clear", Padding = new Thickness(8, 2) };
        // Clearing during a request does not cancel it; the reply is still appended to the emptied
        // list.
        clearButton.Click += (_, _) => _turns.Clear();
        _settings = BuildSettings();
        settingsButton.Click += (_, _) => _settings.IsVisible = !_settings.IsVisible;

        var header = new DockPanel { Margin = new Thickness(8, 6) };
        var headerButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Children = { clearButton, settingsButton } };
        DockPanel.SetDock(headerButtons, Avalonia.Controls.Dock.Right);
        header.Children.Add(headerButtons);
        // The label shows the tracker's current chart label and follows its Changed event.
        var chartLabel = new TextBlock { FontSize = 11, Opacity = 0.7, Text = ActiveChartTracker.Instance.CurrentLabel };
        ActiveChartTracker.Instance.Changed += (_, _) => chartLabel.Text = ActiveChartTracker.Instance.CurrentLabel;
        header.Children.Add(new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Children = { new TextBlock { Text = "AI Chat Assistant", FontWeight = FontWeight.SemiBold }, chartLabel }
        });

        var inputRow = new DockPanel { Margin = new Thickness(8, 4, 8, 8) };
        DockPanel.SetDock(_send, Avalonia.Controls.Dock.Right);
        _send.Margin = new Thickness(6, 0, 0, 0);
        inputRow.Children.Add(_send);
        inputRow.Children.Add(_input);

        var top = new StackPanel { Children = { header, _settings } };
        var bottom = new StackPanel { Children = { new Border { Padding = new Thickness(8, 0), Child = _status }, inputRow } };
        DockPanel.SetDock(top, Avalonia.Controls.Dock.Top);
        DockPanel.SetDock(bottom, Avalonia.Controls.Dock.Bottom);

        // Top and bottom are docked first, so the turn list, as the last child, fills the middle.
        Content = new DockPanel { Children = { top, bottom, _list } };

        // Registers with AiChatPanelService, then shows the token hint at once if the chat is not
        // configured.
        AiChatPanelService.Instance.Register(this);
        UpdateStatus();
    }

    /// <summary>
    /// The hint appears only while AiChatService reports no configuration; Save calls this again.
    /// </summary>
    private void UpdateStatus() =>
        _status.Text = _chat.IsConfigured ? string.Empty : "Add your AI token with the ⚙ button to start.";

    private async void SendAsync()
    {
        var question = _input.Text?.Trim();
        // An empty or whitespace-only question is ignored, as is any send while one is pending;
        // pressing Enter twice quickly sends once.
        if (string.IsNullOrEmpty(question) || _pending != null)
            return;

        _input.Text = string.Empty;
        // The question is added before the request, so the list sent below ends with it.
        _turns.Add(new AiChatTurn(AiChatRole.User, question));
        _list.ScrollIntoView(_turns.Count - 1);
        _send.IsEnabled = false;
        _status.Text = "Thinking...";
        // The two-minute timeout cancels the token, and the resulting OperationCanceledException
        // is reported as a timeout.
        _pending = new CancellationTokenSource(TimeSpan.FromMinutes(2));
        try
        {
            // ToList sends a copy, so turns added or cleared during the await do not change what
            // was sent.
            var reply = await _chat.AskAsync(_turns.ToList(), _pending.Token);
            _turns.Add(new AiChatTurn(AiChatRole.Assistant, reply.Text));
            // An error reply is still added as an assistant turn showing its text; only the status
            // line marks it as failed.
            _status.Text = reply.IsError ? "The request failed." : string.Empty;
        }
        catch (OperationCanceledException)
        {
            _status.Text = "The request timed out.";
        }
        finally
        {
            // Clearing _pending and re-enabling Send in finally lets the next question through
            // whether the request succeeded, failed or timed out.
            _pending.Dispose();
            _pending = null;
            _send.IsEnabled = true;
            _list.ScrollIntoView(_turns.Count - 1);
        }
    }

    /// <summary>
    /// User turns align right with a 24-pixel left margin, and assistant turns align left with a
    /// 24-pixel right margin. A null turn renders as an assistant turn with empty text.
    /// </summary>
    private static Control BuildTurn(AiChatTurn? turn)
    {
        var isUser = turn?.Role == AiChatRole.User;
        return new Border
        {
            Margin = new Thickness(isUser ? 24 : 0, 2, isUser ? 0 : 24, 2),
            Padding = new Thickness(8, 6),
            CornerRadius = new CornerRadius(6),
            Background = new SolidColorBrush(Color.Parse(isUser ? "#302F81F7" : "#20808080")),
            HorizontalAlignment = isUser ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            Child = new SelectableTextBlock { Text = turn?.Text ?? string.Empty, TextWrapping = TextWrapping.Wrap }
        };
    }

    /// <summary>
    /// Provider, model, proxy address and token; Save keeps the token in the vault and the rest in
    /// the AI settings, Test asks the provider once with them.
    /// </summary>
    private Control BuildSettings()
    {
        // Loaded once when the panel is built; Current reuses these values for temperature,
        // maximum output tokens and the fallback model.
        var settings = AiSettings.Load();
        var provider = new ComboBox { ItemsSource = Enum.GetValues<AiProvider>(), SelectedItem = settings.Provider, HorizontalAlignment = HorizontalAlignment.Stretch };
        var model = new ComboBox { ItemsSource = AiSettings.AvailableModelsFor(settings.Provider), SelectedItem = settings.Model, HorizontalAlignment = HorizontalAlignment.Stretch };
        // Changing the provider replaces the model list and selects that provider's default model.
        provider.SelectionChanged += (_, _) =>
        {
            if (provider.SelectedItem is AiProvider p)
            {
                model.ItemsSource = AiSettings.AvailableModelsFor(p);
                model.SelectedItem = AiSettings.DefaultModelFor(p);
            }
        };
        var proxy = new TextBox { Text = settings.CustomProxyBaseUrl, Watermark = "Proxy base URL (https://...)" };
        // The box is never prefilled with the stored token; the watermark only says whether the
        // vault holds one.
        var token = new TextBox { PasswordChar = '•', Watermark = AiTokenVault.HasToken ? "Token saved (type to replace)" : "API token" };
        var result = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap };

        // Reads the controls into fresh settings. With no provider selected it uses Anthropic,
        // with no model it keeps the loaded one, and a blank proxy becomes null.
        AiSettings Current() => new()
        {
            Provider = provider.SelectedItem is AiProvider p ? p : AiProvider.Anthropic,
            Model = model.SelectedItem as string ?? settings.Model,
            Temperature = settings.Temperature,
            MaxOutputTokens = settings.MaxOutputTokens,
            CustomProxyBaseUrl = string.IsNullOrWhiteSpace(proxy.Text) ? null : proxy.Text.Trim()
        };

        var save = new Button { Content = "Save", Padding = new Thickness(10, 2) };
        save.Click += (_, _) =>
        {
            Current().Save();
            // A blank token box keeps the saved token; any typed value replaces it. The box is
            // then emptied so the token does not stay on screen.
            if (!string.IsNullOrWhiteSpace(token.Text))
                AiTokenVault.Save(token.Text.Trim());
            token.Text = string.Empty;
            result.Text = "Saved.";
            UpdateStatus();
        };
        var test = new Button { Content = "Test", Padding = new Thickness(10, 2) };
        test.Click += async (_, _) =>
        {
            // Tests the typed token if there is one, otherwise the one in the vault, with a
            // 30-second limit on the single request.
            var value = string.IsNullOrWhiteSpace(token.Text) ? AiTokenVault.TryRead() : token.Text.Trim();
            if (string.IsNullOrWhiteSpace(value))
            {
                result.Text = "No token to test.";
                return;
            }
            result.Text = "Testing...";
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var (ok, message) = await AiChatService.TestTokenAsync(Current(), value, cts.Token);
            result.Text = (ok ? "OK: " : "Failed: ") + message;
        };

        return new StackPanel
        {
            IsVisible = false,
            Margin = new Thickness(8, 0, 8, 6),
            Spacing = 4,
            Children =
            {
                provider, model, proxy, token,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { save, test } },
                result
            }
        };
    }
}
