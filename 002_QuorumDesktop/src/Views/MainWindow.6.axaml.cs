using Avalonia.Controls;
using Avalonia.Layout;

namespace Quorum.Desktop.Views;

/// <summary>
/// Layout, shortcuts and card templates live in MainWindow.axaml, bound to MainViewModel.
/// </summary>
public sealed class MainWindow : Window
{
}
