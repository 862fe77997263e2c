using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Quorum.Contracts;
using Quorum.Desktop.Services;
using Quorum.Desktop.ViewModels;

namespace Quorum.Desktop.Views;

/// <summary>
/// Layout and the named templates live in MainWindow.axaml, bound to MainWindowViewModel.
/// </summary>
public sealed partial class MainWindow : Window
{
    private const double BottomTolerance = 36;
    private MainWindowViewModel? _viewModel;
    private bool _followTimeline = true;

    public MainWindow()
    {
        InitializeComponent();
        // Tunnel routing lets this handler see Enter and Up before the TextBox does, so the
        // TextBox never inserts a newline or moves the caret for them.
        Composer.AddHandler(
            InputElement.KeyDownEvent,
            Composer_OnKeyDown,
            RoutingStrategies.Tunnel);
        TimelineScrollViewer.ScrollChanged += TimelineScrollViewer_OnScrollChanged;
        DataContextChanged += MainWindow_OnDataContextChanged;
        Closed += MainWindow_OnClosed;
        // The timeline holds messages, AI candidates and actions side by side, and a message
        // lists its files; each type gets its code-built card from these window templates. A typed
        // FuncDataTemplate also matches null content, so each one refuses null: otherwise an empty
        // ComboBox or ContentControl in the window would show a message card.
        DataTemplates.Add(new FuncDataTemplate<MessageItemViewModel>(item => item is not null, (_, _) => CardBuilders.BuildMessageCard()));
        DataTemplates.Add(new FuncDataTemplate<FileAttachment>(item => item is not null, (_, _) => BuildFileDownloadRow()));
        DataTemplates.Add(new FuncDataTemplate<AiCandidateItemViewModel>(item => item is not null, (_, _) => BuildAiNoticeCard()));
        DataTemplates.Add(new FuncDataTemplate<ActionItemViewModel>(item => item is not null, (_, _) => BuildApprovalStepCard()));
        // The rail shows the same candidates as suggestion cards instead of timeline notices.
        AiCandidatesList.ItemTemplate = new FuncDataTemplate<AiCandidateItemViewModel>((_, _) => BuildAiSuggestionCard());
        // The view model receives the window itself, so it can call back into members such as
        // FocusSend. It is set last, so the DataContextChanged handler above sees it.
        DataContext = new MainWindowViewModel(this);
    }

    private void Composer_OnKeyDown(object? sender, KeyEventArgs eventArgs)
    {
        if (eventArgs.Key == Key.Up &&
            eventArgs.KeyModifiers == KeyModifiers.None &&
            string.IsNullOrWhiteSpace(Composer.Text) &&
            DataContext is MainWindowViewModel restoringViewModel &&
            restoringViewModel.RestoreLastSubmittedComposerText())
        {
            eventArgs.Handled = true;
            // The caret move is posted so that it runs after the restored text has reached the
            // TextBox; setting it now would use the old, empty text.
            Dispatcher.UIThread.Post(
                () => { Composer.CaretIndex = Composer.Text?.Length ?? 0; });
            return;
        }

        // Shift+Enter is not handled here and reaches the TextBox, which inserts a newline.
        if (eventArgs.Key is not (Key.Enter or Key.Return) ||
            eventArgs.KeyModifiers.HasFlag(KeyModifiers.Shift))
        {
            return;
        }

        // Plain Enter is consumed even when sending is not allowed, so it never adds a newline.
        eventArgs.Handled = true;
        if (DataContext is MainWindowViewModel viewModel &&
            viewModel.SendMessageCommand.CanExecute(null))
        {
            viewModel.SendMessageCommand.Execute(null);
        }
    }

    private void TimelineScrollViewer_OnScrollChanged(
        object? sender,
        ScrollChangedEventArgs eventArgs)
    {
        // A change in extent or viewport comes from new content or a resize, not from the user
        // scrolling. The follow flag is kept as it is here, because the distance from the bottom
        // is briefly large until the scroll catches up.
        if (eventArgs.ExtentDelta.Y != 0 || eventArgs.ViewportDelta.Y != 0)
        {
            if (_followTimeline)
            {
                ScheduleScrollToLatest();
            }
            else
            {
                JumpToLatestButton.IsVisible = true;
            }

            return;
        }

        // Only offset changes, such as the user scrolling or ScrollToEnd itself, decide whether
        // the timeline keeps following.
        if (eventArgs.OffsetDelta.Y != 0)
        {
            _followTimeline = IsTimelineNearBottom();
            JumpToLatestButton.IsVisible = !_followTimeline;
        }
    }

    private bool IsTimelineNearBottom()
    {
        var distanceFromBottom = TimelineScrollViewer.Extent.Height -
            TimelineScrollViewer.Viewport.Height -
            TimelineScrollViewer.Offset.Y;
        // Example: extent 1000, viewport 400 and offset 570 give a distance of 30, which is within
        // 36, so the timeline counts as at the bottom.
        return distanceFromBottom <= BottomTolerance;
    }

    private void JumpToLatest_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        _followTimeline = true;
        JumpToLatestButton.IsVisible = false;
        ScheduleScrollToLatest();
    }

    private async void AttachFiles_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        var selectedFiles = await StorageProvider.OpenFilePickerAsync(
            new FilePickerOpenOptions
            {
                Title = "Share files in Quorum",
                AllowMultiple = true
            });

        // A cancelled picker returns an empty list, not null.
        if (selectedFiles.Count == 0)
        {
            return;
        }

        var uploads = new List<QuorumUploadFile>();
        try
        {
            foreach (var selectedFile in selectedFiles)
            {
                var contentType = ContentTypeFor(selectedFile.Name);
                uploads.Add(new QuorumUploadFile(
                    selectedFile.Name,
                    contentType,
                    await selectedFile.OpenReadAsync()));
            }

            await viewModel.UploadFilesAsync(uploads);
        }
        finally
        {
            // Every stream opened so far is disposed, even if opening a later file or the upload
            // throws.
            foreach (var upload in uploads)
            {
                await upload.Content.DisposeAsync();
            }
        }
    }

    private async void DownloadFile_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is not MainWindowViewModel viewModel ||
            sender is not Button { CommandParameter: FileAttachment file })
        {
            return;
        }

        var selectedFile = await StorageProvider.SaveFilePickerAsync(
            new FilePickerSaveOptions
            {
                Title = "Save Quorum file",
                SuggestedFileName = file.FileName
            });
        if (selectedFile is null)
        {
            return;
        }

        // The destination stream is disposed when the method returns, whether or not the download
        // completed.
        await using var destination = await selectedFile.OpenWriteAsync();
        try
        {
            await viewModel.DownloadFileAsync(file, destination);
        }
        catch
        {
            // The view model has shown the failure; the partial or empty file is removed.
            await destination.DisposeAsync();
            await selectedFile.DeleteAsync();
        }
    }

    private static string ContentTypeFor(string fileName)
    {
        // The extension is compared case-insensitively. Files with no extension or an unknown one
        // are sent as application/octet-stream.
        return Path.GetExtension(fileName).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".pdf" => "application/pdf",
            ".txt" => "text/plain",
            ".csv" => "text/csv",
            ".json" => "application/json",
            ".zip" => "application/zip",
            _ => "application/octet-stream"
        };
    }

    private void ScheduleScrollToLatest()
    {
        // Background priority runs this after layout has measured the new extent, so ScrollToEnd
        // reaches the real end.
        Dispatcher.UIThread.Post(
            () =>
            {
                TimelineScrollViewer.ScrollToEnd();
                // Set again here because a scroll that happened between scheduling and running may
                // have cleared the flag.
                _followTimeline = true;
                JumpToLatestButton.IsVisible = false;
            },
            DispatcherPriority.Background);
    }

    private void MainWindow_OnDataContextChanged(object? sender, EventArgs eventArgs)
    {
        // The old view model is detached first so that its events no longer move this window's
        // timeline.
        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged -= ViewModel_OnPropertyChanged;
        }

        _viewModel = DataContext as MainWindowViewModel;
        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged += ViewModel_OnPropertyChanged;
        }
    }

    private void ViewModel_OnPropertyChanged(object? sender, PropertyChangedEventArgs eventArgs)
    {
        if (eventArgs.PropertyName != nameof(MainWindowViewModel.SelectedRoom))
        {
            return;
        }

        // Switching rooms always starts at the latest message, whatever the scroll state was in
        // the previous room.
        _followTimeline = true;
        JumpToLatestButton.IsVisible = false;
        ScheduleScrollToLatest();
    }

    private async void MainWindow_OnClosed(object? sender, EventArgs eventArgs)
    {
        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged -= ViewModel_OnPropertyChanged;
            // The realtime connection and pending loads end with the window.
            await _viewModel.DisposeAsync();
        }
    }

    public void FocusSend()
    {
        // The lookup returns null if the name is absent from the markup; in that case the call
        // does nothing.
        var box = this.FindControl<TextBox>("Composer");
        box?.Focus();
        // The caret goes after the inserted text, where the command's argument is typed; posted so
        // it runs once the new text has reached the box.
        if (box is not null)
            Dispatcher.UIThread.Post(() => box.CaretIndex = box.Text?.Length ?? 0);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Bitwise test so Ctrl+H still matches when Shift or Alt is also held; the event is marked
        // handled so the key does not reach the base handler or the focused control.
        if (e.Key == Key.H && (e.KeyModifiers & KeyModifiers.Control) != 0)
        {
            Show();
            Activate();
            e.Handled = true;
            return;
        }

        base.OnKeyDown(e);
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // Only with close-to-tray on is the close cancelled, which keeps the window instance and
        // its view model alive; the window then comes back only through Ctrl+H or other code that
        // calls Show. Otherwise the window closes.
        if (DataContext is MainWindowViewModel { CloseToTray: true })
        {
            e.Cancel = true;
            Hide();
        }
    }
}
