using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia.Controls;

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
}

namespace cydetra.ViewModels
{
    public partial class RecoveryView : UserControl
    {
        public RecoveryView()
        {
            InitializeComponent();
        }
    }
}
