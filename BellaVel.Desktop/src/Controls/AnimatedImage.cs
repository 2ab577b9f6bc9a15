/*
 * Plays animated GIFs on an Image through an attached Path property. Each path change first stops
 * any running Source animation, then builds the frame animation on a worker thread. The animation
 * is frozen so it can cross threads, and is started on the image's own dispatcher. A finished
 * build is applied only if the image still carries the same path, so a later path always replaces
 * a slower earlier one.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using BellaVel.Desktop.Services;

namespace BellaVel.Desktop.Controls;

/// <summary>Plays an animated GIF. <see cref="Image"/> shows only its first frame, so this builds
/// an <see cref="ObjectAnimationUsingKeyFrames"/> over the GIF's frames and animates the source.</summary>
public static class AnimatedImage
{
    public static readonly DependencyProperty PathProperty =
        DependencyProperty.RegisterAttached(
            "Path",
            typeof(string),
            typeof(AnimatedImage),
            new PropertyMetadata(null, OnPathChanged));

    public static void SetPath(DependencyObject element, string? value) =>
        element.SetValue(PathProperty, value);

    public static string? GetPath(DependencyObject element) =>
        (string?)element.GetValue(PathProperty);

    private static void OnPathChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
    {
        if (element is not Image image)
        {
            return;
        }

        // Detach first — the control may be on a recycled list row — then rebuild without
        // blocking the UI thread: the first decode of a large GIF can run to hundreds of
        // milliseconds, and the still picture carries the row until the animation lands.
        image.BeginAnimation(Image.SourceProperty, null);
        if (e.NewValue is not string path || path.Length == 0)
        {
            return;
        }

        var dispatcher = image.Dispatcher;
        Task.Run(() =>
        {
            var animation = GifTools.BuildAnimation(path);
            // Freezing is what lets an animation built on a worker thread be used by the UI
            // thread, so one that cannot be frozen is dropped rather than handed across.
            if (animation is null || !animation.CanFreeze)
            {
                return;
            }
            animation.Freeze();
            dispatcher.BeginInvoke(() =>
            {
                // Example: path A is set, then path B before A's build finishes; A's callback
                // finds GetPath returning B and does nothing, and only B's animation starts.
                if (GetPath(image) == path)
                {
                    image.BeginAnimation(Image.SourceProperty, animation);
                }
            });
        });
    }
}
