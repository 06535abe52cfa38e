using System.Collections.Specialized;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using GARVARIA.UI.ViewModels;

namespace GARVARIA.UI.Views.ToolWindow
{
    public partial class AiEducationWindow : Window
    {
        private ScrollViewer? _scroll;
        private AiEducationViewModel? _vm;

        /// <summary>
        /// Creates its own view model, so the window works without an externally supplied
        /// DataContext. Setting it before subscribing to DataContextChanged means this first
        /// assignment does not invoke HookViewModel; OnAttached does that instead.
        /// </summary>
        public AiEducationWindow()
        {
            InitializeComponent();

            _vm = new AiEducationViewModel();
            DataContext = _vm;

            AttachedToVisualTree += OnAttached;
            DataContextChanged += (_, _) => HookViewModel(DataContext as AiEducationViewModel);
        }

        private void HookViewModel(AiEducationViewModel? next)
        {
            // Same view model again (as on first attach): removing then re-adding the handler
            // keeps exactly one subscription instead of stacking duplicates.
            if (ReferenceEquals(_vm, next))
            {
                if (_vm != null)
                    _vm.Messages.CollectionChanged -= OnMessagesChanged;
                if (_vm != null)
                    _vm.Messages.CollectionChanged += OnMessagesChanged;
                ScrollToEnd();
                return;
            }

            if (_vm != null)
                _vm.Messages.CollectionChanged -= OnMessagesChanged;

            _vm = next;

            if (_vm != null)
                _vm.Messages.CollectionChanged += OnMessagesChanged;

            ScrollToEnd();
        }

        private void OnMessagesChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // Background priority defers the scroll until higher-priority UI work, such as layout,
            // has run, so the newly added message is included.
            Dispatcher.UIThread.Post(ScrollToEnd, DispatcherPriority.Background);
        }

        private void ScrollToEnd()
        {
            // _scroll stays null until the window is attached; any exception from scrolling is
            // ignored.
            try { _scroll?.ScrollToEnd(); }
            catch { }
        }

        private void OnInputKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
                return;

            // Shift+Enter is left unhandled, so the control keeps its default behaviour.
            if ((e.KeyModifiers & KeyModifiers.Shift) == KeyModifiers.Shift)
                return;

            // Plain Enter is consumed even when no message is sent (no view model, or still
            // processing).
            e.Handled = true;

            if (_vm is null)
                return;

            if (_vm.IsProcessing)
                return;

            if (_vm.SendMessageCommand.CanExecute(null))
                _vm.SendMessageCommand.Execute(null);
        }

        private void OnAttached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            _scroll = this.FindControl<ScrollViewer>("ChatScroll");
            HookViewModel(DataContext as AiEducationViewModel);
        }
    }
}
