using System.Net.Http;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Quorum.Desktop.ViewModels;

namespace Quorum.Desktop.Views;

public sealed partial class MainWindow : Window
{
}
