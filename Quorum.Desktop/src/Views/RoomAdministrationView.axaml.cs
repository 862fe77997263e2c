using Avalonia.Controls;

namespace Quorum.Desktop.Views;

public sealed partial class RoomAdministrationView : UserControl
{
    public RoomAdministrationView()
    {
        // Builds the controls from the paired markup; bindings expect MainWindowViewModel.
        InitializeComponent();
    }
}
