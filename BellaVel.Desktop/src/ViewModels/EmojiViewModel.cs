/*
 * Wraps one stored picture for a tile. Path and file name are fixed, and Category can change, with
 * Tooltip and HasCategory announced alongside it. Preview is filled by LoadPreview, which the list
 * calls on a worker thread before the item is shown. GIF files also offer their path through
 * AnimatedPath so the tile can animate.
 */
using System.IO;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using BellaVel.Core.Localization;
using BellaVel.Desktop.Services;

namespace BellaVel.Desktop.ViewModels;

/// <summary>
/// One picture in the list, with a preview scaled to the tile size.
/// </summary>
public sealed partial class EmojiViewModel : ObservableObject
{
    /// <summary>Every picture is drawn into the same square, whatever its own shape.</summary>
    public const int TileEdge = 128;

    public EmojiViewModel(EmojiItem item)
    {
        Path      = item.Path;
        FileName  = item.FileName;
        Category  = item.Category;
    }

    public string Path { get; }
    public string FileName { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Tooltip))]
    [NotifyPropertyChangedFor(nameof(HasCategory))]
    private string? category;

    public bool HasCategory => Category is not null;

    /// <summary>What the tile shows.</summary>
    [ObservableProperty]
    private ImageSource? preview;

    /// <summary>
    /// The file itself when it is an animated GIF, because a <c>BitmapImage</c> draws
    /// only its first frame but an <c>Image</c> bound to the file animates it.
    /// </summary>
    public string? AnimatedPath => System.IO.Path.GetExtension(FileName).Equals(".gif", StringComparison.OrdinalIgnoreCase) ? Path : null;

    public string Tooltip => Category is null
        ? UiText.L("Double-click to add it to your message")
        : UiText.F($"{Category}  --  double-click to add it to your message");

    /// <summary>Reads the file and scales it. Done when the item goes into the list, never while painting.</summary>
    public void LoadPreview()
    {
        // Scales to TileEdge, and runs on whatever thread calls it; the list calls it under
        // Task.Run.
        Preview = ImageTools.LoadFile(Path, TileEdge);
    }
}
