using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Quorum.Desktop.Views;

public sealed partial class AutomationManagerView : UserControl
{
    /// <summary>
    /// Item buttons bind commands through the hosting Window's DataContext, not this control's.
    /// </summary>
    public AutomationManagerView() => InitializeComponent();
}
