using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Quorum.Desktop.Views;

public sealed partial class AutomationManagerView : UserControl
{
    /// <summary>
    /// Item buttons bind commands through this control's DataContext (the window's view model), not the row's.
    /// </summary>
    public AutomationManagerView() => InitializeComponent();
}
