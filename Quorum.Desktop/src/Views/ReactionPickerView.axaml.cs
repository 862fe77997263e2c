using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Quorum.Desktop.Views;

public sealed partial class ReactionPickerView : UserControl
{
        /// <summary>
        /// Loads the markup; menu items find ToggleReactionCommand on the DataContext at runtime.
        /// </summary>
        public ReactionPickerView() => InitializeComponent();
}
