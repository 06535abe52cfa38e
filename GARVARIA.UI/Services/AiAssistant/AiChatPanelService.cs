/*
 * Holds the one registered chat panel and lets other code show, hide or toggle it; each visibility
 * change is posted to the Avalonia UI thread, and calls made before Register do nothing.
 */
using System;
using Avalonia.Threading;
using GARVARIA.UI.Views.ToolWindow;

namespace GARVARIA.UI.Services.AiAssistant
{
    public sealed class AiChatPanelService
    {
        private static readonly Lazy<AiChatPanelService> _lazy =
            new(() => new AiChatPanelService());
        public static AiChatPanelService Instance => _lazy.Value;

        private AiChatPanel? _panel;

        private AiChatPanelService()
        {
        }

        public void Register(AiChatPanel panel)
        {
            // Replaces any earlier panel; null is rejected.
            _panel = panel ?? throw new ArgumentNullException(nameof(panel));
        }

        public void Toggle()
        {
            if (_panel == null) return;
            Dispatcher.UIThread.Post(() =>
            {
                _panel.IsVisible = !_panel.IsVisible;
                if (_panel.IsVisible)
                    _panel.NotifyOpened();
            });
        }

        public void Show()
        {
            if (_panel == null) return;
            Dispatcher.UIThread.Post(() =>
            {
                // NotifyOpened fires only on the hidden-to-shown transition, so calling Show on an
                // open panel does not notify again.
                bool wasVisible = _panel.IsVisible;
                _panel.IsVisible = true;
                if (!wasVisible)
                    _panel.NotifyOpened();
            });
        }

        public void Hide()
        {
            if (_panel == null) return;
            Dispatcher.UIThread.Post(() => _panel.IsVisible = false);
        }

        /// <summary>
        /// Read directly rather than through the dispatcher, and false before any panel is
        /// registered.
        /// </summary>
        public bool IsVisible => _panel?.IsVisible == true;
    }
}
