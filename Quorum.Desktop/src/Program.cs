using Avalonia;

namespace Quorum.Desktop;

internal static class Program
{
    // Nothing may touch Avalonia before the builder has set up the platform, so Main does only
    // this.
    [STAThread]
    public static void Main(string[] args) =>
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    // Avalonia's previewer calls this too, which is why it configures the app without starting it.
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont();
}
