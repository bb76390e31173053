using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace EvnoVo.Core;

/*
 * Asks the server itself what it is. Independent of every connection the launcher
 * holds for the game, and free to run any number of times.
 *
 * The exchange is:
 *
 *     client → 6, 0, 255, 255, 'i','n','f','o'
 *     server → an XML status document
 *
 * The reply is read until the server closes the connection, up to MaxReplyBytes.
 */
public static class ServerStatus {
    private static readonly byte[] InfoRequest = [6, 0, 255, 255, .. Encoding.ASCII.GetBytes("info")];

    /* Bounds a misbehaving server that streams forever without closing. */
    public const int MaxReplyBytes = 65536;

    /*
     * Timeouts never throw — a server that doesn't answer is the ordinary offline case,
     * and the UI must be able to show "offline" without exception handling of its own.
     */
    public static async Task<StatusResult> QueryAsync(
            string host,
            int port,
            TimeSpan timeout,
            CancellationToken cancellation) {

        // The caller's token and the timeout share one source. When only the timeout fires, the
        // filters below turn the failure into a result. When the caller cancels, the exception
        // propagates.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        deadline.CancelAfter(timeout);

        using var client = new TcpClient();
        var started = Stopwatch.StartNew();
        try {
            await client.ConnectAsync(host, port, deadline.Token);
        } catch (Exception caught) when ((caught is SocketException or OperationCanceledException)
                && !cancellation.IsCancellationRequested) {
            // A failed connect reports offline with no ping.
            return new StatusResult(false, null, null, caught.Message);
        }

        // Ping covers only the TCP connect, not the request or the reply.
        var ping = (int)started.ElapsedMilliseconds;
        try {
            var stream = client.GetStream();
            await stream.WriteAsync(InfoRequest, deadline.Token);
            var reply = await ReadLimitedAsync(stream, deadline.Token);
            // A reply with no XML declaration still counts as online, with null Info and null
            // Error.
            return new StatusResult(true, ping, Parse(reply), null);
        } catch (Exception caught) when ((caught is IOException or SocketException or XmlException or OperationCanceledException)
                && !cancellation.IsCancellationRequested) {
            /* Reachable but unreadable — keep the ping, explain the failure. */
            return new StatusResult(true, ping, null, caught.Message);
        }
    }

    /// <summary>
    /// Returns null when the text has no "&lt;?xml". Malformed XML after the declaration throws
    /// XmlException.
    /// </summary>
    public static ServerInfo? Parse(byte[] raw) {
        var text = Encoding.UTF8.GetString(raw);
        var start = text.IndexOf("<?xml", StringComparison.Ordinal);
        if (start < 0) return null;

        /* Anything before the XML declaration is not part of the XML. */
        var document = XDocument.Parse(text[start..]);
        var root = document.Root ?? throw new InvalidDataException("status without a root element");

        var serverinfo = root.Element("serverinfo");
        var players = root.Element("players");
        var map = root.Element("map");
        var rates = root.Element("rates");

        // Missing elements or attributes never fail. Text becomes "" and numbers become 0.
        return new ServerInfo(
            ServerName: Text(serverinfo, "server"),
            ClientVersion: Text(serverinfo, "client"),
            UptimeSeconds: Number(serverinfo, "uptime"),
            PlayersOnline: (int)Number(players, "online"),
            PlayersMax: (int)Number(players, "max"),
            PlayersPeak: (int)Number(players, "peak"),
            Monsters: (int)Number(root.Element("monsters"), "total"),
            Npcs: (int)Number(root.Element("npcs"), "total"),
            MapName: Text(map, "name"),
            MapWidth: (int)Number(map, "width"),
            MapHeight: (int)Number(map, "height"),
            Rates: new ServerRates(
                Experience: Text(rates, "experience"),
                Skill: Text(rates, "skill"),
                Loot: Text(rates, "loot"),
                Magic: Text(rates, "magic"),
                Spawn: Text(rates, "spawn")),
            Motd: root.Element("motd")?.Value.Trim() ?? "");
    }

    private static string Text(XElement? element, string attribute)
        => element?.Attribute(attribute)?.Value ?? "";

    /// <summary>
    /// Text that is empty, non-numeric or outside the long range reads as 0.
    /// </summary>
    private static long Number(XElement? element, string attribute)
        => long.TryParse(Text(element, attribute), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value : 0;

    public static async Task<byte[]> ReadLimitedAsync(Stream stream, CancellationToken cancellation) {
        using var buffer = new MemoryStream();
        var chunk = new byte[8192];
        int read;
        while ((read = await stream.ReadAsync(chunk, cancellation)) > 0) {
            // The check runs before writing, so the buffer never exceeds MaxReplyBytes. A reply of
            // exactly 65536 bytes passes, and 65537 throws.
            if (buffer.Length + read > MaxReplyBytes)
                throw new IOException($"status reply larger than {MaxReplyBytes / 1024} KB");
            buffer.Write(chunk, 0, read);
        }
        // A server that closes without sending anything yields an empty array.
        return buffer.ToArray();
    }
}
