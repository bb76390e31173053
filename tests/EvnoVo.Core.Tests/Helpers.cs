using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using EvnoVo.Core;

// Settings.Folder and the environment are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvnoVo.Core.Tests;

/// <summary>A temporary folder that is also the profile folder while the test runs.</summary>
public sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("evnovo-").FullName;

    public TempFolder() => Settings.Folder = Path;

    public string Write(string relative, string text)
    {
        var file = System.IO.Path.Combine(Path, relative);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file)!);
        File.WriteAllText(file, text);
        return file;
    }

    public void Dispose() => Directory.Delete(Path, recursive: true);

    public static string Sha256(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

/// <summary>Serves a table of paths on localhost, as the launcher's server would.</summary>
public sealed class LocalHttp : IDisposable
{
    private readonly HttpListener listener = new();

    public Dictionary<string, byte[]> Files { get; } = new();

    public string Root { get; }

    public LocalHttp()
    {
        Root = $"http://127.0.0.1:{TempFolder.FreePort()}/";
        listener.Prefixes.Add(Root);
        listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) { return; }
            var key = Uri.UnescapeDataString(context.Request.Url!.PathAndQuery);
            if (Files.TryGetValue(key, out var body))
                await context.Response.OutputStream.WriteAsync(body);
            else
                context.Response.StatusCode = 404;
            context.Response.Close();
        }
    }

    public void Dispose() => listener.Close();
}

/// <summary>Reports at once, unlike Progress, so the test sees every step in order.</summary>
public sealed class Inline(List<SyncProgress> reports) : IProgress<SyncProgress>
{
    public void Report(SyncProgress value) => reports.Add(value);
}
