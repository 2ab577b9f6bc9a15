/*
 * Builds the frame animation that AnimatedImage plays. A GIF stores each frame as a patch over
 * the picture before it, so the frames are painted in turn onto one canvas of the GIF's own size,
 * honouring each frame's place, its transparent pixels, its delay and what it asks to be done with
 * it afterwards (leave it, clear it, or go back to the picture before it). Each finished canvas
 * becomes one key frame. Everything it makes is frozen, so it may run on a worker thread.
 */
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace BellaVel.Desktop.Services;

/// <summary>Animated GIF support for <see cref="Controls.AnimatedImage"/>.</summary>
public static class GifTools
{
    /// <summary>Browsers treat a delay this short or shorter as "no delay given" and use 100 ms.</summary>
    private const int ShortestDelay = 1;
    private static readonly TimeSpan DefaultDelay = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// A frozen, endlessly repeating animation of the GIF's frames for Image.SourceProperty; null
    /// when the file cannot be read, is no GIF, or has a single frame.
    /// </summary>
    public static ObjectAnimationUsingKeyFrames? BuildAnimation(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            var decoder = new GifBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            if (decoder.Frames.Count < 2)
            {
                return null;
            }
            var width = Query(decoder.Metadata, "/logscrdesc/Width", decoder.Frames[0].PixelWidth);
            var height = Query(decoder.Metadata, "/logscrdesc/Height", decoder.Frames[0].PixelHeight);
            var canvas = new int[width * height];
            var animation = new ObjectAnimationUsingKeyFrames { RepeatBehavior = RepeatBehavior.Forever };
            var time = TimeSpan.Zero;
            foreach (var frame in decoder.Frames)
            {
                var metadata = frame.Metadata as BitmapMetadata;
                var left = Query(metadata, "/imgdesc/Left", 0);
                var top = Query(metadata, "/imgdesc/Top", 0);
                var delay = Query(metadata, "/grctlext/Delay", 0);
                var disposal = Query(metadata, "/grctlext/Disposal", 0);
                var before = disposal == 3 ? (int[])canvas.Clone() : null;

                var patch = new int[frame.PixelWidth * frame.PixelHeight];
                new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0).CopyPixels(patch, frame.PixelWidth * 4, 0);
                Paint(canvas, width, height, patch, frame.PixelWidth, left, top, clear: false);

                var shown = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, canvas, width * 4);
                shown.Freeze();
                animation.KeyFrames.Add(new DiscreteObjectKeyFrame(shown, KeyTime.FromTimeSpan(time)));
                time += delay <= ShortestDelay ? DefaultDelay : TimeSpan.FromMilliseconds(delay * 10);

                if (disposal == 2)
                {
                    Paint(canvas, width, height, patch, frame.PixelWidth, left, top, clear: true);
                }
                else if (before is not null)
                {
                    canvas = before;
                }
            }
            animation.Duration = time;
            animation.Freeze();
            return animation;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException
                                       or FormatException or ArgumentException or InvalidOperationException
                                       or System.Runtime.InteropServices.ExternalException)
        {
            return null;
        }
    }

    /// <summary>
    /// Lays a frame's opaque pixels over the canvas at its place, or with <paramref name="clear"/>
    /// empties the rectangle it covered; parts outside the canvas are cut off.
    /// </summary>
    private static void Paint(int[] canvas, int width, int height, int[] patch, int patchWidth, int left, int top, bool clear)
    {
        var patchHeight = patch.Length / Math.Max(1, patchWidth);
        for (var y = 0; y < patchHeight && top + y < height; y++)
        {
            for (var x = 0; x < patchWidth && left + x < width; x++)
            {
                var pixel = patch[y * patchWidth + x];
                if (clear)
                {
                    canvas[(top + y) * width + left + x] = 0;
                }
                else if ((pixel >>> 24) != 0)
                {
                    canvas[(top + y) * width + left + x] = pixel;
                }
            }
        }
    }

    private static int Query(BitmapMetadata? metadata, string query, int fallback)
    {
        try
        {
            return metadata?.GetQuery(query) is { } value ? Convert.ToInt32(value) : fallback;
        }
        catch (Exception ex) when (ex is NotSupportedException or ArgumentException or InvalidOperationException
                                       or System.Runtime.InteropServices.ExternalException)
        {
            return fallback;
        }
    }
}
