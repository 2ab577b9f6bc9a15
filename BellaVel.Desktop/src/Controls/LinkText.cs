/*
 * Turns message text into inline content with hyperlinks. Whenever the attached Text property
 * changes, the text is split into plain and link segments, and either the inlines of a TextBlock
 * are rebuilt or the whole document of a RichTextBox is replaced. Links take the host's foreground
 * through a binding and open in the default browser through the shell. A RichTextBox passes mouse
 * wheel input to its parent, so a stack of them scrolls as one. Elements of any other type are
 * ignored.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Navigation;
using BellaVel.Core.Text;

namespace BellaVel.Desktop.Controls;

/// <summary>Shows message text with URLs as clickable links, in a <see cref="TextBlock"/> or,
/// where the text must be selectable, in a <see cref="RichTextBox"/>.</summary>
public static class LinkText
{
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.RegisterAttached(
            "Text",
            typeof(string),
            typeof(LinkText),
            new PropertyMetadata(null, OnTextChanged));

    public static void SetText(DependencyObject element, string? value) =>
        element.SetValue(TextProperty, value);

    public static string? GetText(DependencyObject element) =>
        (string?)element.GetValue(TextProperty);

    private static void OnTextChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
    {
        var text = e.NewValue as string;
        switch (element)
        {
            case TextBlock block:
                // Clearing first makes each change replace the old content rather than append to
                // it.
                block.Inlines.Clear();
                // Build is a lazy iterator, so segments are split and links created here, as the
                // loop walks it.
                foreach (var child in Build(text, block))
                {
                    block.Inlines.Add(child);
                }
                break;
            case RichTextBox box:
                Fill(box, text);
                break;
        }
    }

    /// <summary>The text as inlines, links as hyperlinks whose color follows
    /// <paramref name="host"/>; text without links is one plain run.</summary>
    private static IEnumerable<Inline> Build(string? text, FrameworkElement host)
    {
        foreach (var segment in LinkScanner.Split(text))
        {
            if (!segment.IsLink)
            {
                yield return new Run(segment.Text);
                continue;
            }

            // The tooltip shows where the link goes.
            var link = new Hyperlink(new Run(segment.Text))
            {
                NavigateUri = new Uri(segment.Url),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = segment.Url
            };
            // Hyperlink styles its own foreground; follow the host's instead, as a plain run would.
            link.SetBinding(
                TextElement.ForegroundProperty,
                new Binding("Foreground") { Source = host });
            // Each link opens its target through this handler rather than by navigating a frame.
            link.RequestNavigate += OnRequestNavigate;
            yield return link;
        }
    }

    /// <summary>Fills a <see cref="RichTextBox"/> with the text as one paragraph.</summary>
    private static void Fill(RichTextBox box, string? text)
    {
        var paragraph = new Paragraph { Margin = new Thickness(0) };
        foreach (var inline in Build(text, box))
        {
            paragraph.Inlines.Add(inline);
        }
        var document = new FlowDocument(paragraph) { PagePadding = new Thickness(0) };
        // The document follows the box's font and color.
        Follow(document, TextElement.FontFamilyProperty, "FontFamily", box);
        Follow(document, TextElement.FontSizeProperty, "FontSize", box);
        Follow(document, TextElement.ForegroundProperty, "Foreground", box);
        box.Document = document;
        // A chat transcript is a stack of these, and one whose wheel only it honors leaves the
        // transcript under the pointer unreachable; the wheel over it is the transcript's own.
        box.PreviewMouseWheel -= OnMouseWheel;
        box.PreviewMouseWheel += OnMouseWheel;
    }

    private static void Follow(FlowDocument document, DependencyProperty property, string path, RichTextBox source) =>
        document.SetBinding(property, new Binding(path) { Source = source });

    private static void OnMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        if (sender is not RichTextBox box || e.Handled)
        {
            return;
        }
        // The box does not scroll itself; the wheel is passed on to its parent.
        e.Handled = true;
        if (box.Parent is not UIElement forward)
        {
            return;
        }
        // A fresh MouseWheel event is raised on the parent, because the original is already
        // handled and would be ignored above; ancestors such as the transcript's scroll viewer
        // then receive it.
        var wheel = new System.Windows.Input.MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
        {
            RoutedEvent = UIElement.MouseWheelEvent,
            Source = box
        };
        forward.RaiseEvent(wheel);
    }

    private static void OnRequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        // Marked handled first, so nothing else acts on the request even when the address is
        // rejected.
        e.Handled = true;
        // Only a usable web address is opened.
        if (!LinkScanner.TryMakeWebUrl(e.Uri.AbsoluteUri, out var url))
        {
            return;
        }
        try
        {
            // Shell execute opens the address with the system's default handler.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception)
        {
            // No browser to fall back to; the label stays readable either way.
        }
    }
}
