/*
 * Draws wavy underlines over the message text box. Show stores the flagged words and asks for a
 * redraw. On render, Squiggles keeps only the words in the visible character range, and Underline
 * splits each word across wrapped lines into pixel spans. Zigzag then turns each span into a
 * frozen stroke, clipped to the text area. The adorner ignores hit tests, so clicks reach the box.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using BellaVel.Desktop.Services;
namespace BellaVel.Desktop.Controls;
/// <summary>
/// Draws a red wavy underline under every word the word-checking service flagged.
/// Walks just the lines that are scrolled into view.
/// </summary>
internal sealed class SpellingAdorner : Adorner
{
    /// <summary>
    /// The pen is shared by every instance, so it is frozen once and never changes.
    /// </summary>
    private static readonly Pen Wave = Frozen(new Pen(
        new SolidColorBrush(Color.FromRgb(0xE0, 0x7A, 0x7A)), 1.0));
    private readonly TextBox _box;
    private IReadOnlyList<Misspelling> _words = [];
    public SpellingAdorner(TextBox box) : base(box)
    {
        _box = box;
        // Lets mouse input pass through to the text box underneath.
        IsHitTestVisible = false;
    }
    public void Show(IReadOnlyList<Misspelling> words)
    {
        _words = words;
        InvalidateVisual();
    }
    protected override void OnRender(DrawingContext drawing)
    {
        if (_words.Count == 0) return;
        List<(double Left, double Right, double Y)> squiggles;
        Rect textArea;
        // If a layout query throws one of the two caught types, nothing is drawn for this frame.
        try
        {
            squiggles = Squiggles();
            textArea = TextArea();
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            return;
        }
        if (squiggles.Count == 0) return;
        // Clipping stops squiggles on partly scrolled lines from spilling over the box's border or
        // padding.
        drawing.PushClip(new RectangleGeometry(textArea));
        foreach ((double left, double right, double y) in squiggles)
            drawing.DrawGeometry(null, Wave, Zigzag(left, right, y));
        drawing.Pop();
    }
    private List<(double Left, double Right, double Y)> Squiggles()
    {
        var squiggles = new List<(double, double, double)>();
        int limit = _box.Text.Length;
        if (_box.LineCount <= 0) return squiggles;
        int firstLine = _box.GetFirstVisibleLineIndex();
        // Clamped to the final line so the line queries below stay in range.
        int lastLine = Math.Min(_box.GetLastVisibleLineIndex(), _box.LineCount - 1);
        if (firstLine < 0 || lastLine < firstLine) return squiggles;
        int visibleStart = _box.GetCharacterIndexFromLineIndex(firstLine);
        // The end is exclusive: a last line starting at 40 with length 12 gives 52.
        int visibleEnd = _box.GetCharacterIndexFromLineIndex(lastLine) + _box.GetLineLength(lastLine);
        foreach (Misspelling word in _words)
        {
            // Skips empty words, words that reach past the current text, and words wholly outside
            // the visible range. Because both ends are exclusive, a word ending exactly at
            // visibleStart is skipped.
            if (word.Length <= 0 || word.End > limit || word.End <= visibleStart || word.Start >= visibleEnd)
                continue;
            Underline(squiggles, word);
        }
        return squiggles;
    }
    private void Underline(List<(double Left, double Right, double Y)> squiggles, Misspelling word)
    {
        int firstLine = _box.GetLineIndexFromCharacterIndex(word.Start);
        // End is exclusive, so End - 1 is the word's last character.
        int lastLine = _box.GetLineIndexFromCharacterIndex(word.End - 1);
        if (firstLine < 0 || lastLine < 0) return;
        for (int line = firstLine; line <= lastLine; line++)
        {
            int lineStart = _box.GetCharacterIndexFromLineIndex(line);
            int from = Math.Max(word.Start, lineStart);
            // Clips the word to this line, giving one span per wrapped line. For example, word
            // 8..14 across lines starting at 0 and 10 gives 8..10 and 10..14.
            int to = Math.Min(word.End, lineStart + _box.GetLineLength(line));
            if (to <= from)
                continue;
            Rect start = _box.GetRectFromCharacterIndex(from);
            // The trailing edge of the last character marks the right end of the span.
            Rect end = _box.GetRectFromCharacterIndex(to - 1, trailingEdge: true);
            if (start.IsEmpty || end.IsEmpty || end.X <= start.X)
                continue;
            // The wave sits 2 pixels above the lower of the two character bottoms, so its 2-pixel
            // height fits under the glyphs.
            squiggles.Add((start.X, end.X, Math.Max(start.Bottom, end.Bottom) - 2.0));
        }
    }
    /// <summary>The box's text area — its template's PART_ContentHost scroll viewer.</summary>
    private Rect TextArea()
    {
        // Falls back to the box's whole render size when the template has no such scroll viewer
        // under the box.
        if (_box.Template?.FindName("PART_ContentHost", _box) is ScrollViewer contentHost && contentHost.IsDescendantOf(_box))
        {
            GeneralTransform toBox = contentHost.TransformToAncestor(_box);
            // The origin is where the host sits inside the box, and the viewport size leaves out
            // the scroll bars.
            return new Rect(toBox.Transform(new Point(0, 0)), new Size(contentHost.ViewportWidth, contentHost.ViewportHeight));
        }
        return new Rect(_box.RenderSize);
    }
    private static StreamGeometry Zigzag(double left, double right, double y)
    {
        var geometry = new StreamGeometry();
        using (StreamGeometryContext walk = geometry.Open())
        {
            walk.BeginFigure(new Point(left, y + 2.0), isFilled: false, isClosed: false);
            bool up = true;
            // Alternates every 2 pixels between y and y + 2. For example, left 10 and right 15
            // gives points at 12, 14 and 15 (capped), so the wave ends exactly at right.
            for (double x = left + 2.0; x < right + 2.0; x += 2.0)
            {
                walk.LineTo(new Point(Math.Min(x, right), up ? y : y + 2.0), isStroked: true, isSmoothJoin: true);
                up = !up;
            }
        }
        // Frozen so the finished geometry cannot change while it is drawn.
        geometry.Freeze();
        return geometry;
    }
    private static T Frozen<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();
        return freezable;
    }
}
