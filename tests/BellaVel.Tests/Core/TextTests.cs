/*
 * Shared UI text and the link scanner that message text goes through.
 */
using System.Globalization;
using BellaVel.Core.Localization;
using BellaVel.Core.Text;

namespace BellaVel.Tests.Core;

public class TextTests
{
    [Fact]
    public void FKeepsNumberFormatAndLPassesUnknownTextThrough()
    {
        var culture = CultureInfo.CurrentCulture;
        // The culture is pinned so that N1 gives a comma for groups and a dot for decimals, and
        // the finally block restores it for the other tests.
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("en-US");
        try
        {
            // 1234.56 formatted as N1 becomes "1,234.6".
            Assert.Equal("1,234.6 MB", UiText.F($"{1234.56:N1} MB"));
            Assert.Equal("Peer left: Ana", UiText.L("Peer left: Ana"));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void LinkScannerFindsLinkInSentence()
    {
        var segments = LinkScanner.Split("Notes at www.example.com/notes, see you.").ToList();
        Assert.Equal(["Notes at ", "www.example.com/notes", ", see you."], segments.Select(s => s.Text));
        Assert.Equal("https://www.example.com/notes", Assert.Single(segments, s => s.IsLink).Url);
    }
}
