using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Quorum.Contracts;

using Quorum.Desktop.Services;

namespace Quorum.Desktop.ViewModels;

/// <summary>One Klipy GIF result with non-blocking preview and send actions.</summary>
public sealed partial class GifResultItemViewModel : ObservableObject, IDisposable
{
    private readonly CancellationTokenSource _loadCancellation = new();

    public GifResultItemViewModel(GifSearchResult result, Func<GifResultItemViewModel, Task> send)
    {
        Result = result;
        // The command passes this item itself to the sender.
        SendCommand = new AsyncRelayCommand(() => send(this));
        // Fire-and-forget: LoadPreviewAsync catches every exception, so the discarded task never
        // faults unobserved.
        _ = LoadPreviewAsync();
    }

    public GifSearchResult Result { get; }
    public string Id => Result.Id;
    public string Title => Result.Title;
    public string MediaUrl => Result.MediaUrl;
    public string ShareUrl => Result.ShareUrl;
    public string Attribution => Result.Attribution;
    public IAsyncRelayCommand SendCommand { get; }
    [ObservableProperty]
    private Avalonia.Labs.Gif.IGifSource? _animationSource;

    public void Dispose()
    {
        // Cancel first so a pending load or queued UI callback sees the request and discards its
        // source.
        _loadCancellation.Cancel();
        _loadCancellation.Dispose();
        (AnimationSource as IDisposable)?.Dispose();
        AnimationSource = null;
    }

    private async Task LoadPreviewAsync()
    {
        try
        {
            var source = await AnimatedGifLoader.LoadAsync(
                Result.PreviewUrl,
                _loadCancellation.Token);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Dispose can run while this callback is queued, so the late source is disposed
                // here instead of being assigned to a dead item.
                if (_loadCancellation.IsCancellationRequested)
                {
                    (source as IDisposable)?.Dispose();
                    return;
                }

                AnimationSource = source;
            });
        }
        catch (Exception) when (_loadCancellation.IsCancellationRequested)
        {
            // The grid replaced this result while the animated source was loading.
        }
        catch (HttpRequestException)
        {
            // A missing preview still permits explicit send from the overlay.
        }
        catch (TaskCanceledException)
        {
            // Fail closed: unsupported Klipy image variants simply retain poster behavior.
        }
        catch
        {
            // Fail closed: unsupported Klipy image variants simply retain poster behavior.
        }
    }
}
