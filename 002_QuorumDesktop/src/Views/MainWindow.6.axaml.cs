using Avalonia.Controls;
using Avalonia.Layout;

namespace Quorum.Desktop.Views;

/// <summary>
/// Layout and the named templates live in MainWindow.axaml, bound to MainWindowViewModel.
/// </summary>
public sealed partial class MainWindow : Window
{
}
