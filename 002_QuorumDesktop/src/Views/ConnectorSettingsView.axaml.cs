using Avalonia.Controls;

namespace Quorum.Desktop.Views;

public sealed partial class ConnectorSettingsView : UserControl
{
    /// <summary>
    /// Partial class; the XAML build step generates InitializeComponent.
    /// </summary>
    public ConnectorSettingsView()
    {
        // Loads the declared layout; controls exist only after this call.
        InitializeComponent();
    }
}
