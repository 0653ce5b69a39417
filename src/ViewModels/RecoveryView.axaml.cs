using System.Text.Json;
using System.Text.Json.Serialization;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace cydetra.ViewModels
{
    /// <summary>One option in the Bootloader tab's dropdowns (Value is the underlying setting; Label is what the user picks).</summary>
    public sealed class BootOrderOption
    {
        /// <summary>
        /// Both default to empty rather than null, so ToString never returns null for an option
        /// built without a Label.
        /// </summary>
        public string Label { get; init; } = "";
        public string Value { get; init; } = "";

        // A ComboBox item is rendered through its ToString(), so it returns the human-friendly Label.
        public string Display => Label;
        public override string ToString() => Display;
    }

    /// <summary>
    /// The Bootloader tab. Attaching it starts the view model's detection and detaching it stops
    /// it; F12 pressed anywhere in the window while it is shown counts toward the debug console.
    /// </summary>
    public partial class RecoveryView : UserControl
    {
        private TopLevel? _topLevel;
        private RecoveryViewModel? _viewModel;

        public RecoveryView()
        {
            InitializeComponent();

            DataContextChanged += (_, _) =>
            {
                if (_viewModel != null) _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
                _viewModel = DataContext as RecoveryViewModel;
                if (_viewModel != null) _viewModel.PropertyChanged += OnViewModelPropertyChanged;
                UpdateConsoleRow();
            };

            // The newest console output stays in view.
            var output = this.FindControl<TextBox>("ConsoleOutputTextBox")!;
            output.PropertyChanged += (_, e) =>
            {
                if (e.Property == TextBox.TextProperty)
                    output.CaretIndex = output.Text?.Length ?? 0;
            };
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            // The key is caught on the window, tunnelling and even when handled, so it counts
            // wherever the focus is.
            _topLevel = TopLevel.GetTopLevel(this);
            _topLevel?.AddHandler(KeyDownEvent, OnWindowKeyDown, RoutingStrategies.Tunnel, true);
            _viewModel?.OnTabShown();
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnDetachedFromVisualTree(e);
            _topLevel?.RemoveHandler(KeyDownEvent, OnWindowKeyDown);
            _topLevel = null;
            _viewModel?.OnTabHidden();
        }

        private void OnWindowKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.F12)
                _viewModel?.RegisterDebugKeyPress();
        }

        private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(RecoveryViewModel.ConsoleRowHeight))
                UpdateConsoleRow();
        }

        private void UpdateConsoleRow()
        {
            var grid = this.FindControl<Grid>("RecoveryGrid")!;
            grid.RowDefinitions[4].Height = _viewModel?.ConsoleRowHeight ?? new GridLength(0);
        }
    }
}
