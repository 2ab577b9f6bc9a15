/*
 * Turns links to GIF pictures in a message into the pictures themselves. FetchAllAsync finds the
 * http and https links whose path ends in .gif, downloads each once within one overall time limit,
 * and keeps only what really is a GIF; a link that fails, times out or is something else stays a
 * link. TextWithout then takes the fetched links out of the text, with the spaces before them.
 */
using System.Net.Http;
using System.Text;
using BellaVel.Core.Text;

namespace BellaVel.Desktop.Services;

/// <summary>Downloads the GIFs a message links to, so they travel as attachments.</summary>
public static class GifLinkFetcher
{
    /// <summary>One downloaded GIF: the link it came from, a file name for it, and its bytes.</summary>
    public sealed record Fetched(string Url, string FileName, byte[] Bytes);

    /// <summary>All fetches of one message together; past it the send goes on with what it has.</summary>
    private static readonly TimeSpan TimeLimit = TimeSpan.FromSeconds(15);

    private static readonly HttpClient Http = new() { MaxResponseContentBufferSize = 32 * 1024 * 1024 };

    /// <summary>The GIFs behind the text's GIF links, in the order the links appear.</summary>
    public static async Task<IReadOnlyList<Fetched>> FetchAllAsync(string text, CancellationToken cancellationToken)
    {
        var fetched = new List<Fetched>();
        var links = LinkScanner.Split(text)
            .Where(segment => segment.IsLink && IsGifLink(segment.Url))
            .Select(segment => segment.Url)
            .Distinct()
            .ToList();
        if (links.Count == 0)
        {
            return fetched;
        }
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        limit.CancelAfter(TimeLimit);
        foreach (var url in links)
        {
            try
            {
                var bytes = await Http.GetByteArrayAsync(url, limit.Token);
                if (IsGif(bytes))
                {
                    fetched.Add(new Fetched(url, FileNameOf(url), bytes));
                }
            }
            catch (HttpRequestException)
            {
                // The link stays in the text.
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                break;
            }
        }
        return fetched;
    }

    /// <summary>The text less the given links and the spaces just before each of them.</summary>
    public static string TextWithout(string text, IEnumerable<string> urls)
    {
        var dropped = urls.ToHashSet(StringComparer.Ordinal);
        var result = new StringBuilder();
        var changed = false;
        foreach (var segment in LinkScanner.Split(text))
        {
            if (segment.IsLink && dropped.Contains(segment.Url))
            {
                while (result.Length > 0 && result[^1] is ' ' or '\t')
                {
                    result.Length--;
                }
                changed = true;
                continue;
            }
            result.Append(segment.Text);
        }
        return changed ? result.ToString().Trim() : text;
    }

    private static bool IsGifLink(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri)
        && uri.AbsolutePath.EndsWith(".gif", StringComparison.OrdinalIgnoreCase);

    /// <summary>Every GIF starts with "GIF87a" or "GIF89a".</summary>
    private static bool IsGif(byte[] bytes) =>
        bytes.AsSpan().StartsWith("GIF87a"u8) || bytes.AsSpan().StartsWith("GIF89a"u8);

    private static string FileNameOf(string url)
    {
        var name = Path.GetFileName(Uri.UnescapeDataString(new Uri(url).AbsolutePath));
        name = string.Concat(name.Where(c => !Path.GetInvalidFileNameChars().Contains(c)));
        return name.Length > 4 ? name : "image.gif";
    }
}
