/*
 * Finds web addresses in message text. Split cuts a text into plain and link segments in order;
 * a link starts with http://, https:// or www. and runs to the next space, less the punctuation
 * that ends a sentence. TryMakeWebUrl gives the absolute http or https address that a link opens,
 * and refuses every other kind of address.
 */
using System.Text.RegularExpressions;

namespace BellaVel.Core.Text;

/// <summary>A piece of message text; <see cref="Url"/> is empty for plain text.</summary>
public sealed record LinkSegment(string Text, string Url = "")
{
    public bool IsLink => Url.Length > 0;
}

public static partial class LinkScanner
{
    [GeneratedRegex(@"\b(?:https?://|www\.)[^\s<>""]+", RegexOptions.IgnoreCase)]
    private static partial Regex Candidate();

    /// <summary>Example: "see www.example.com." gives "see ", a link to https://www.example.com, and ".".</summary>
    public static IEnumerable<LinkSegment> Split(string? text)
    {
        if (string.IsNullOrEmpty(text)) yield break;
        var start = 0;
        foreach (Match match in Candidate().Matches(text))
        {
            var link = match.Value.TrimEnd('.', ',', ';', ':', '!', '?', ')', ']', '}', '\'', '"');
            if (!TryMakeWebUrl(link, out var url)) continue;
            if (match.Index > start) yield return new(text[start..match.Index]);
            yield return new(link, url);
            start = match.Index + link.Length;
        }
        if (start < text.Length) yield return new(text[start..]);
    }

    /// <summary>True for an absolute http or https address with a host; "www." text gets https.</summary>
    public static bool TryMakeWebUrl(string text, out string url)
    {
        url = "";
        var candidate = text.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? "https://" + text : text;
        if (!Uri.TryCreate(candidate, UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("http" or "https") || uri.Host.Length == 0) return false;
        url = uri.AbsoluteUri;
        return true;
    }
}
