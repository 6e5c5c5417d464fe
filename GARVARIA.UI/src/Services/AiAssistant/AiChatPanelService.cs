/*
 * Holds the AI chat panel that was registered and lets other code show, hide or toggle it. Each
 * change is posted to the UI thread, and every call made before Register does nothing.
 */
using System;
using Avalonia.Threading;
using GARVARIA.UI.Views.ToolWindow;

namespace GARVARIA.UI.Services.AiAssistant
{
    public sealed class AiChatPanelService
    {
        private static readonly Lazy<AiChatPanelService> _lazy = new(() => new AiChatPanelService());
        public static AiChatPanelService Instance => _lazy.Value;

        private AiChatPanel? _panel;

        private AiChatPanelService() { }

        /// <summary>
        /// Read directly without marshalling, and false until a panel is registered.
        /// </summary>
        public bool IsVisible => _panel?.IsVisible ?? false;

        public void Register(AiChatPanel panel)
        {
            // A later Register replaces the earlier panel.
            _panel = panel ?? throw new ArgumentNullException(nameof(panel));
        }

        public void Toggle()
        {
            if (_panel == null) return;
            Dispatcher.UIThread.Post(() => _panel.IsVisible = !_panel.IsVisible);
        }

        public void Show()
        {
            if (_panel == null) return;
            Dispatcher.UIThread.Post(() => _panel.IsVisible = true);
        }

        public void Hide()
        {
            if (_panel == null) return;
            Dispatcher.UIThread.Post(() => _panel.IsVisible = false);
        }
    }
}
