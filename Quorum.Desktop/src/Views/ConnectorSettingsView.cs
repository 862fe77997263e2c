using Avalonia.Controls;

namespace Quorum.Desktop.Views;

public sealed partial class ConnectorSettingsView : UserControl
{
    /// <summary>
    /// Partial class; InitializeComponent builds the layout in code (ConnectorSettingsView.Layout.cs), as there is no markup.
    /// </summary>
    public ConnectorSettingsView()
    {
        // Builds the layout; controls exist only after this call.
        InitializeComponent();
    }
}
