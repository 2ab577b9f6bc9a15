/*
 * Holds the display state of one transferred file. The constructor copies the fixed facts from an
 * AttachmentRef and builds a first preview from its thumbnail; State, Progress and LocalPath then
 * change as the transfer goes on. Setting State also announces IsInProgress and StatusText, so the
 * bubble's words follow it. KeepLocalCopy, used when sending, and Arrived, used when receiving,
 * both record the saved path and then read a new preview from the file on a worker thread.
 * ShowAsImage is not tied to Preview, so it is announced by hand whenever a preview attempt ends.
 */
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using BellaVel.Core.Localization;
using BellaVel.Core.Messages;
using BellaVel.Desktop.Services;

namespace BellaVel.Desktop.ViewModels;

/// <summary>
/// One file in a transfer, whether it is coming in or going out. The bubble
/// shows the picture itself when there is one and a name otherwise, so the
/// same view serves image and document transfers, and both directions.
/// </summary>
public sealed partial class AttachmentViewModel : ObservableObject
{
    public AttachmentViewModel(AttachmentRef reference, bool isOutgoing = false)
    {
        IsOutgoing = isOutgoing;
        TransferId = reference.TransferId;
        FileName = reference.FileName;
        SizeBytes = reference.SizeBytes;
        IsInlineImage = reference.IsInlineImage;
        // The thumbnail in the reference gives a preview before the file itself is saved; a
        // preview read later from the file replaces it.
        Preview = ImageTools.Load(reference.Thumbnail);
    }

    /// <summary>
    /// True when this is a file you are sending rather than one that arrived, which
    /// changes the words shown for it.
    /// </summary>
    public bool IsOutgoing { get; }

    public Guid TransferId { get; }
    public string FileName { get; }
    public long SizeBytes { get; }
    public bool IsInlineImage { get; }

    /// <summary>The file's size in words.</summary>
    public string SizeText => ImageTools.FormatSize(SizeBytes);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsInProgress))]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    private AttachmentState state = AttachmentState.Waiting;

    [ObservableProperty]
    private double progress;

    [ObservableProperty]
    private ImageSource? preview;

    /// <summary>
    /// Where the file was saved, so opening or revealing it needs no second lookup.
    /// </summary>
    [ObservableProperty]
    private string? localPath;

    /// <summary>
    /// Only Waiting and Transferring count as in progress; Complete does not, and neither does any
    /// other state, which StatusText shows as failed.
    /// </summary>
    public bool IsInProgress => State is AttachmentState.Waiting or AttachmentState.Transferring;

    /// <summary>Whether this file should be drawn as a picture rather than a box.</summary>
    public bool ShowAsImage => IsInlineImage && Preview is not null;

    /// <summary>
    /// What the bubble says about the transfer.
    /// </summary>
    public string StatusText => State switch
    {
        AttachmentState.Waiting => IsOutgoing ? UiText.L("waiting for the other end") : "waiting",
        AttachmentState.Transferring => IsOutgoing ? "sending" : "receiving",
        AttachmentState.Complete => IsOutgoing ? UiText.F($"sent, {SizeText}") : SizeText,
        _ => "failed",
    };

    /// <summary>
    /// Keep the copy that was saved for you to send, and load its picture.
    /// </summary>
    public void KeepLocalCopy(string path)
    {
        // State is left alone here because an outgoing file's copy is kept before it has been
        // sent.
        LocalPath = path;
        LoadPreviewOffThread(path);
    }

    public void Arrived(string path)
    {
        LocalPath = path;
        State = AttachmentState.Complete;
        // Progress is forced full on arrival, whatever value was last reported.
        Progress = 1;
        LoadPreviewOffThread(path);
    }

    private void LoadPreviewOffThread(string path)
    {
        // Files that are not inline images never get a preview from the file, but ShowAsImage is
        // still announced so the bubble settles on the box form.
        if (!IsInlineImage)
        {
            OnPropertyChanged(nameof(ShowAsImage));
            return;
        }

        // The dispatcher is taken on the calling thread before the work starts. With no running
        // Application, the worker sets Preview directly.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;

        Task.Run(() =>
        {
            var image = ImageTools.LoadFile(path, 0);

            // A failed read keeps whatever preview the thumbnail gave.
            if (image is null)
            {
                return;
            }

            if (dispatcher is null)
            {
                Preview = image;
                OnPropertyChanged(nameof(ShowAsImage));
            }
            else
            {
                // BeginInvoke queues the update on the UI thread without making the worker wait.
                dispatcher.BeginInvoke(() =>
                {
                    Preview = image;
                    OnPropertyChanged(nameof(ShowAsImage));
                });
            }
        });
    }
}
