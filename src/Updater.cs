using System.Diagnostics;
using System.IO;
using System.IO.Compression;

namespace EvnoVo.Core;

/// <summary>
/// One update of the game: the channel's files into the mirror, the mirror into the client folder with
/// the settings' address, the base zip's missing assets, and the record of it saved.
/// </summary>
public static class Updater
{
    /// <summary>The local copy of the channel's files, in the profile folder.</summary>
    public static string MirrorFolder => Path.Combine(Settings.Folder, "Cliente");

    /// <summary>With verify, content is compared by sha256 everywhere instead of by size or time.</summary>
    public static async Task RunAsync(Settings settings, bool verify, IProgress<SyncProgress>? progress, CancellationToken cancellation)
    {
        var clock = Stopwatch.StartNew();
        var channel = GitSource.ChannelFromId(settings.Channel);
        var manifestUrl = GitSource.ManifestUrl(settings);
        var manifest = await PlayerSync.FetchManifestAsync(manifestUrl, cancellation);
        var mirror = MirrorFolder;
        await PlayerSync.ApplyAsync(PlayerSync.Plan(manifest, mirror, verify), manifestUrl, mirror, progress, cancellation);

        ClientSync.ClaimClientFolder(settings.ClientFolder);
        var sync = ClientSync.Plan(mirror, settings.ClientFolder, settings.Address, verify);
        ClientSync.Apply(sync, mirror, settings.ClientFolder, progress, cancellation);

        var baseFile = manifest.Files.FirstOrDefault(file => file.Path == manifest.Base)
            ?? throw new InvalidDataException($"the manifest does not list its base {manifest.Base}");
        var baseZip = Path.Combine(mirror, baseFile.Path);
        var missing = ClientSync.MissingFromBase(baseZip, settings.ClientFolder,
            verify ? manifest.Files.Select(file => file.Path).ToHashSet() : null);
        long baseBytes;
        using (var archive = ZipFile.OpenRead(baseZip))
            baseBytes = archive.Entries.Where(entry => missing.Contains(entry.FullName)).Sum(entry => entry.Length);
        ClientSync.ExtractFromBase(baseZip, baseFile.Sha256, settings.ClientFolder, missing, progress, cancellation);

        settings.AppliedCommit = manifest.Commit;
        settings.LastUpdate = new LastUpdate(channel.Id, manifest.Commit, sync.TotalFiles + missing.Count,
            sync.TotalBytes + baseBytes, clock.Elapsed.TotalSeconds, DateTimeOffset.Now);
        settings.Save();
        Log.Write($"cliente atualizado para {manifest.Commit} em {channel.Id}");
    }

    /// <summary>Starts the installed client in its folder; with enter, straight into the last character.</summary>
    public static Process LaunchClient(Settings settings, bool enter)
    {
        var executable = ClientSync.FindClientExecutable(settings.ClientFolder)
            ?? throw new InvalidOperationException("The game is not installed yet.");
        var start = new ProcessStartInfo(executable) { WorkingDirectory = settings.ClientFolder, UseShellExecute = false };
        if (enter)
            start.ArgumentList.Add(LastCharacterFile.EnterArgument);
        return Process.Start(start) ?? throw new InvalidOperationException("The game did not start.");
    }
}
