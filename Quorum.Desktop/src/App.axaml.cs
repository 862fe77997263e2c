using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Quorum.Desktop.Views;

namespace Quorum.Desktop;

public sealed partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // MainWindow creates its own view model, so the app only has to show it.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var window = new MainWindow();
            desktop.MainWindow = window;
            // Close to tray hides the window; clicking the tray icon is what brings it back.
            var tray = new TrayIcon { Icon = PlaceholderIcon(), ToolTipText = "Quorum" };
            tray.Clicked += (_, _) =>
            {
                window.Show();
                window.Activate();
            };
            TrayIcon.SetIcons(this, new TrayIcons { tray });
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// The app has no icon of its own yet, so the tray shows a plain square in the primary
    /// button's colour (#6C5CE7).
    /// </summary>
    private static WindowIcon PlaceholderIcon()
    {
        var bitmap = new WriteableBitmap(new PixelSize(16, 16), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
        using (var pixels = bitmap.Lock())
        {
            for (var y = 0; y < 16; y++)
                for (var x = 0; x < 16; x++)
                    Marshal.WriteInt32(pixels.Address, y * pixels.RowBytes + x * 4, unchecked((int)0xFF6C5CE7));
        }
        return new WindowIcon(bitmap);
    }
}
