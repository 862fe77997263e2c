using Avalonia.Labs.Gif;

namespace Quorum.Desktop.Services;

/// <summary>
/// Downloads a GIF into memory so the animation never reads from a half-open network stream.
/// </summary>
public static class AnimatedGifLoader
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public static async Task<IGifSource> LoadAsync(string url, CancellationToken cancellationToken)
    {
        var bytes = await Http.GetByteArrayAsync(url, cancellationToken);
        return GifStreamSource.FromStream(new MemoryStream(bytes, writable: false));
    }
}
