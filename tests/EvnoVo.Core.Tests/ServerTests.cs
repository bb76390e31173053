/*
 * Tests two network readers against local endpoints: ServerStatus sends a request over TCP and
 * parses the XML status reply, and PatchNotes fetches its feed over HTTP, parses it and words
 * dates and headlines. Ports are picked by the OS, so runs do not collide over a fixed number.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using EvnoVo.Core;

namespace EvnoVo.Core.Tests;

public class ServerStatusTests
{
    [Fact]
    public async Task ReadsTheStatusDocumentTheServerSends()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // A one-shot server: it reads exactly 8 request bytes and sends the status XML only when
        // the last four spell info, otherwise an empty reply, so a malformed request makes the
        // assertions fail.
        var server = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            var request = new byte[8];
            await stream.ReadExactlyAsync(request);
            var reply = request[4..].SequenceEqual("info"u8.ToArray())
                ? "<?xml version=\"1.0\"?><tsqp><serverinfo server=\"Zensarel\" client=\"10.98\" uptime=\"60\"/>"
                    + "<players online=\"7\" max=\"100\"/><rates experience=\"5x\"/><motd> Welcome </motd></tsqp>"
                : "";
            await stream.WriteAsync(Encoding.UTF8.GetBytes(reply));
        });

        var result = await ServerStatus.QueryAsync("127.0.0.1", port, TimeSpan.FromSeconds(5), CancellationToken.None);
        // Awaiting the server after the query lets an exception in its accept, read or write fail
        // the test.
        await server;
        listener.Stop();

        Assert.True(result.Online);
        Assert.NotNull(result.PingMs);
        // The reply has no peak or loot rate, which read as 0 and empty, and the motd comes back
        // trimmed.
        Assert.Equal(("Zensarel", 7, 100, 0, "5x", "", "Welcome"),
            (result.Info!.ServerName, result.Info.PlayersOnline, result.Info.PlayersMax, result.Info.PlayersPeak,
                result.Info.Rates.Experience, result.Info.Rates.Loot, result.Info.Motd));
    }

    [Fact]
    public async Task AClosedPortReadsAsOffline()
    {
        // A port freed by FreePort has no listener, so the result is offline with an error and no
        // ping.
        var result = await ServerStatus.QueryAsync("127.0.0.1", TempFolder.FreePort(), TimeSpan.FromSeconds(5), CancellationToken.None);
        Assert.False(result.Online);
        Assert.Null(result.PingMs);
        Assert.NotNull(result.Error);
    }
}

public class PatchNotesTests
{
    /// <summary>
    /// Two notes out of date order, a title with backticks, an empty section item and an unknown
    /// extra field, all of which parsing must tolerate.
    /// </summary>
    private const string Feed = """
        {"notes": [
          {"date": "2026-11-02", "title": "Zensarel: older (2026-11-02)", "paragraphs": [], "sections": []},
          {"date": "2026-12-10", "title": "Zensarel: `winter` fixes (2026-12-10)", "paragraphs": ["p"],
           "sections": [{"title": "Fixes", "items": ["", "Boats `sail` again"]}], "extra": 1}
        ]}
        """;

    [Fact]
    public async Task FetchesTheNotesBesideTheManifest()
    {
        using var http = new LocalHttp();
        http.Files["/patchnotes_api.php?lang=en"] = Encoding.UTF8.GetBytes(Feed);
        // The feed is served at the server root as patchnotes_api.php with lang=en, not under the
        // channel folder that holds the manifest.
        var url = PatchNotes.ApiUrl(http.Root + "main/manifest.json");

        var notes = await PatchNotes.FetchAsync(url, CancellationToken.None);

        // The newer note comes first although it is second in the feed; the headline loses its
        // backticks, the prefix before the colon and the trailing date, while section items keep
        // their backticks and empty entries.
        Assert.Equal(new DateOnly(2026, 12, 10), notes[0].Date);
        Assert.Equal("Winter fixes", PatchNotes.Headline(notes[0].Title));
        Assert.Equal(["", "Boats `sail` again"], notes[0].Sections[0].Items);
        Assert.Equal(2, notes.Count);
    }

    [Theory]
    [InlineData("2026-13-01")]
    [InlineData("10/12/2026")]
    public void RefusesABadDate(string date)
    {
        // An impossible month and a day-first date both throw InvalidDataException.
        var json = Encoding.UTF8.GetBytes($$"""{"notes": [{"date": "{{date}}", "title": "t", "paragraphs": [], "sections": []}]}""");
        Assert.Throws<InvalidDataException>(() => PatchNotes.Parse(json));
    }

    [Fact]
    public void WordsTheDayAndTheHeadline()
    {
        var today = new DateOnly(2026, 12, 13);
        // A future date reads as today, one to six days back get relative words, and seven days
        // switch to a dated form.
        Assert.Equal("today", PatchNotes.RelativeDay(today.AddDays(2), today));
        Assert.Equal("yesterday", PatchNotes.RelativeDay(today.AddDays(-1), today));
        Assert.Equal("6 days ago", PatchNotes.RelativeDay(today.AddDays(-6), today));
        Assert.Equal("on Dec 6, 2026", PatchNotes.RelativeDay(today.AddDays(-7), today));
        // Only a date at the end of the title is dropped, and a title with nothing after the
        // prefix gives an empty headline.
        Assert.Equal("Fixes (2024-01-02) later", PatchNotes.Headline("Zensarel: fixes (2024-01-02) later"));
        Assert.Equal("", PatchNotes.Headline("Zensarel: "));
    }
}
