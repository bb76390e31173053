using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace EvnoVo.Core;

/// <summary>
/// The channel's files as the launcher's server publishes them: manifest.json and each file it
/// lists, fetched into a local mirror and checked against their size and sha256.
/// </summary>
public static class PlayerSync
{
    public const string ManifestName = "manifest.json";

    // Where a download lands until it is checked; never a name the manifest lists.
    public const string PartialSuffix = ".baixando";

    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    public static async Task<ClientManifest> FetchManifestAsync(Uri url, CancellationToken cancellation)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        deadline.CancelAfter(TimeSpan.FromSeconds(30));
        var json = await Http.GetByteArrayAsync(url, deadline.Token);
        return JsonSerializer.Deserialize<ClientManifest>(json, Options)
            ?? throw new InvalidDataException("empty manifest");
    }

    /// <summary>The URL of a manifest file, each path segment escaped, beside manifest.json.</summary>
    public static Uri FileUrl(Uri manifestUrl, string path) =>
        new(manifestUrl, string.Join('/', path.Split('/').Select(Uri.EscapeDataString)));

    /// <summary>
    /// Streams the URL into a temporary file beside the destination, reporting the bytes received so far,
    /// and moves it into place only when its size and sha256 are the file's; otherwise nothing is left.
    /// </summary>
    public static async Task DownloadAsync(Uri url, ManifestFile file, string destination, Action<long> received, CancellationToken cancellation)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination))!);
        var partial = destination + PartialSuffix;
        try
        {
            using (var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellation))
            {
                response.EnsureSuccessStatusCode();
                await using var body = await response.Content.ReadAsStreamAsync(cancellation);
                await using var output = File.Create(partial);
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var chunk = new byte[81920];
                long total = 0;
                int read;
                while ((read = await body.ReadAsync(chunk, cancellation)) > 0)
                {
                    total += read;
                    // A body longer than the manifest says stops at once rather than filling the disk.
                    if (total > file.Size)
                        throw new InvalidDataException($"{file.Path} is larger than the {file.Size} bytes listed");
                    hash.AppendData(chunk, 0, read);
                    await output.WriteAsync(chunk.AsMemory(0, read), cancellation);
                    received(total);
                }
                if (total != file.Size)
                    throw new InvalidDataException($"{file.Path} has {total} bytes, expected {file.Size}");
                var found = Convert.ToHexStringLower(hash.GetHashAndReset());
                if (!found.Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException($"{file.Path} has sha256 {found}, expected {file.Sha256}");
            }
            File.Move(partial, destination, overwrite: true);
        }
        finally
        {
            File.Delete(partial);
        }
    }

    /// <summary>
    /// What brings a folder to the manifest: the files missing or of another size (with verify, also of
    /// another sha256), and the files the manifest no longer lists.
    /// </summary>
    public static PlayerPlan Plan(ClientManifest manifest, string folder, bool verify)
    {
        var downloads = manifest.Files.Where(file =>
        {
            var local = new FileInfo(Path.Combine(folder, file.Path));
            return !local.Exists || local.Length != file.Size || verify && !Sha256Of(local).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase);
        }).ToList();
        var listed = manifest.Files.Select(file => file.Path).ToHashSet(StringComparer.Ordinal);
        var deletions = Directory.Exists(folder)
            ? Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
                .Select(path => Path.GetRelativePath(folder, path).Replace(Path.DirectorySeparatorChar, '/'))
                .Where(relative => !listed.Contains(relative)).Order(StringComparer.Ordinal).ToList()
            : [];
        return new PlayerPlan(downloads, deletions);
    }

    /// <summary>Downloads, then deletes, reporting as SyncProgress all along.</summary>
    public static async Task ApplyAsync(PlayerPlan plan, Uri manifestUrl, string folder, IProgress<SyncProgress>? progress, CancellationToken cancellation)
    {
        int done = 0;
        long bytes = 0;
        foreach (var file in plan.Downloads)
        {
            progress?.Report(new SyncProgress(done, plan.TotalFiles, bytes, plan.TotalBytes, file.Path));
            await DownloadAsync(FileUrl(manifestUrl, file.Path), file, Path.Combine(folder, file.Path),
                received => progress?.Report(new SyncProgress(done, plan.TotalFiles, bytes + received, plan.TotalBytes, file.Path)),
                cancellation);
            done++;
            bytes += file.Size;
        }

        foreach (var relative in plan.Deletions)
        {
            cancellation.ThrowIfCancellationRequested();
            progress?.Report(new SyncProgress(done, plan.TotalFiles, bytes, plan.TotalBytes, relative));
            File.Delete(Path.Combine(folder, relative));
            done++;
        }

        progress?.Report(new SyncProgress(done, plan.TotalFiles, bytes, plan.TotalBytes, ""));
    }

    private static string Sha256Of(FileInfo file)
    {
        using var stream = file.OpenRead();
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }
}
