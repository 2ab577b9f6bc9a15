/*
 * GIF links in a message become attachments: the fetcher downloads them from a small HTTP server
 * on loopback, and the text loses the links it fetched.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using BellaVel.Desktop.Services;

namespace BellaVel.Tests.Desktop;

public class GifLinkFetcherTests
{
    /// <summary>A 1x1 GIF.</summary>
    private static readonly byte[] Gif = Convert.FromHexString(
        "47494638396101000100800000000000FFFFFF21F90401000000002C00000000010001000002024401003B");

    /// <summary>Serves every request on 127.0.0.1 with the answer for its path, and notes the paths.</summary>
    private sealed class LoopbackServer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, and Url reads that port back from
        /// LocalEndpoint.
        /// </summary>
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        /// <summary>
        /// The accept loop runs on another thread, so additions are made under a lock on the list.
        /// </summary>
        public List<string> Requested { get; } = [];

        public LoopbackServer(Func<string, byte[]> answer)
        {
            _listener.Start();
            // Connections are served one at a time in a loop that never returns on its own;
            // Dispose stops the listener, and the pending accept then faults the task.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    using var client = await _listener.AcceptTcpClientAsync();
                    using var stream = client.GetStream();
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    // The request line reads "METHOD PATH VERSION", so the part at index 1 is the
                    // path.
                    var path = (await reader.ReadLineAsync())!.Split(' ')[1];
                    // Header lines are read and dropped until the blank line that ends them.
                    while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
                    lock (Requested) Requested.Add(path);
                    var body = answer(path);
                    // Content-Length and Connection: close tell the client where the body ends.
                    await stream.WriteAsync(Encoding.ASCII.GetBytes(
                        $"HTTP/1.1 200 OK\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
                    await stream.WriteAsync(body);
                }
            });
        }

        public string Url(string path) => $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}{path}";

        public void Dispose() => _listener.Stop();
    }

    [Fact]
    public async Task GifLinkIsFetchedAndTakenOutOfTheText()
    {
        using var server = new LoopbackServer(_ => Gif);
        // The %20 in the path checks that the fetched file name is URL-decoded, to "funny
        // cat.gif".
        var text = $"look {server.Url("/funny%20cat.gif")} nice";

        var fetched = Assert.Single(await GifLinkFetcher.FetchAllAsync(text, CancellationToken.None));

        Assert.Equal(Gif, fetched.Bytes);
        Assert.Equal("funny cat.gif", fetched.FileName);
        // Taking out the link also removes one of its surrounding spaces: "look " + URL + " nice"
        // becomes "look nice".
        Assert.Equal("look nice", GifLinkFetcher.TextWithout(text, [fetched.Url]));
    }

    [Fact]
    public async Task TextWithoutGifLinksIsLeftAlone()
    {
        using var server = new LoopbackServer(_ => Encoding.UTF8.GetBytes("<html>not a picture</html>"));
        // Every path answers HTML, including the one ending in .gif.
        var text = $"notes at {server.Url("/notes.html")} and {server.Url("/fake.gif")}";

        Assert.Empty(await GifLinkFetcher.FetchAllAsync(text, CancellationToken.None));
        // Only /fake.gif was requested, so the fetcher skips links not ending in .gif and then
        // rejects the downloaded body because it is not a GIF.
        Assert.Equal(["/fake.gif"], server.Requested);
        // With no fetched URLs, the text comes back unchanged.
        Assert.Equal(text, GifLinkFetcher.TextWithout(text, []));
    }
}
