/*
 * Tests the launcher's self-update path: when an update is needed, where it is fetched from, how
 * the swap keeps or rolls back the new executable, and that downloads are checked against their
 * manifest entry. Settings tests cover saving and loading, the default on a broken file, and a
 * one-time copy of the legacy profile folder under XDG_DATA_HOME.
 */
using System.Diagnostics;
using System.Text;
using EvnoVo.Core;

namespace EvnoVo.Core.Tests;

public class SelfUpdateTests
{
    [Fact]
    public void UpdatesOnlyToANewerVersionNotRejected()
    {
        var entry = new LauncherEntry("1.2.4", "launcher/EvnoVo.exe", 1, "");
        Assert.True(SelfUpdate.Needed(entry, new Version(1, 2, 3, 9), null));
        Assert.False(SelfUpdate.Needed(entry, new Version(1, 2, 4), null));
        Assert.False(SelfUpdate.Needed(entry, new Version(1, 2, 3), "1.2.4"));
        Assert.False(SelfUpdate.Needed(entry with { Version = "next" }, new Version(1, 0), null));
        Assert.False(SelfUpdate.Needed(null, new Version(1, 0), null));
        // Here the entry path lands straight under the host, not under the manifest's folder.
        Assert.Equal(new Uri("http://127.0.0.1:8080/launcher/EvnoVo.exe"),
            SelfUpdate.DownloadUrl(entry, new Uri("http://127.0.0.1:8080/launcher/main/manifest.json")));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task KeepsTheNewLauncherOnlyWhenItConfirms(bool confirms)
    {
        using var temp = new TempFolder();
        var current = temp.Write("EvnoVo.exe", "old");
        var staged = temp.Write("EvnoVo.exe" + SelfUpdate.StagingSuffix, "new");
        IReadOnlyList<string>? started = null;
        int released = 0, acquired = 0;

        // The starter gets the launcher's own arguments plus ConfirmArgument and SignalPath; the
        // shell writes the signal file only when confirms is true, otherwise it exits with code 3.
        var outcome = await SelfUpdate.SwapAsync(current, staged, ["--perfil", temp.Path], (exe, arguments) =>
        {
            started = arguments;
            // The stand-in for the new launcher: writes the signal it is handed, or exits without it.
            var start = new ProcessStartInfo("sh") { ArgumentList = { "-c", confirms ? "echo 1 > \"$1\"" : "exit 3", "sh", arguments[^1] } };
            return Process.Start(start);
        }, TimeSpan.FromSeconds(10), () => released++, () => acquired++);

        Assert.Equal(["--perfil", temp.Path, SelfUpdate.ConfirmArgument, SelfUpdate.SignalPath], started);
        // The release callback runs once in both outcomes, while the lock is re-acquired only on
        // rollback; on success the old executable survives under PreviousSuffix.
        Assert.Equal(1, released);
        Assert.Equal(confirms ? SwapOutcome.Updated : SwapOutcome.RolledBack, outcome);
        Assert.Equal(confirms ? "new" : "old", File.ReadAllText(current));
        Assert.Equal(confirms ? 0 : 1, acquired);
        Assert.Equal(confirms, File.Exists(current + SelfUpdate.PreviousSuffix));
    }
}

public class PlayerSyncTests
{
    [Fact]
    public async Task DownloadsOnlyWhatMatchesTheManifest()
    {
        using var temp = new TempFolder();
        using var http = new LocalHttp();
        var body = Encoding.UTF8.GetBytes("launcher bytes");
        http.Files["/launcher/EvnoVo.exe"] = body;
        var url = new Uri(http.Root + "launcher/EvnoVo.exe");
        var destination = Path.Combine(temp.Path, "staged", "EvnoVo.exe");
        var received = new List<long>();

        // Progress reports running totals, so the last one equals the full body length.
        await PlayerSync.DownloadAsync(url, new ManifestFile("launcher/EvnoVo.exe", body.Length, TempFolder.Sha256(body)),
            destination, received.Add, CancellationToken.None);
        Assert.Equal(body, File.ReadAllBytes(destination));
        Assert.Equal(body.Length, received[^1]);

        // A wrong hash and a wrong size both throw, and the folder still holds only the first
        // download, so no partial file stays behind.
        foreach (var wrong in new[] { new ManifestFile("x", body.Length, new string('0', 64)), new ManifestFile("x", body.Length + 1, TempFolder.Sha256(body)) })
        {
            await Assert.ThrowsAsync<InvalidDataException>(() =>
                PlayerSync.DownloadAsync(url, wrong, destination + ".2", _ => { }, CancellationToken.None));
            Assert.Equal(["EvnoVo.exe"], Directory.GetFiles(Path.GetDirectoryName(destination)!).Select(Path.GetFileName));
        }
    }
}

public class SettingsTests
{
    [Fact]
    public void SavesAndLoadsBack()
    {
        using var temp = new TempFolder();
        // With no settings file yet, Load returns defaults on the first channel.
        Assert.Equal(GitSource.Channels[0].Id, Settings.Load().Channel);
        var settings = new Settings { Address = "127.0.0.1:7172:1098", AppliedCommit = "abc",
            LastUpdate = new LastUpdate("estavel", "abc", 3, 30, 1.5, DateTimeOffset.UnixEpoch) };
        settings.Save();

        var loaded = Settings.Load();
        Assert.Equal(("127.0.0.1:7172:1098", "abc", settings.LastUpdate), (loaded.Address, loaded.AppliedCommit, loaded.LastUpdate));
        // The client folder defaults to Brand.Name inside the profile folder.
        Assert.Equal(Path.Combine(temp.Path, Brand.Name), loaded.ClientFolder);

        // A broken file loads as defaults and writes a line to the log instead of throwing.
        File.WriteAllText(Path.Combine(temp.Path, Settings.FileName), "{ broken");
        Assert.Null(Settings.Load().AppliedCommit);
        Assert.Contains("configuracao padrao", File.ReadAllText(Path.Combine(temp.Path, Log.FileName)));
    }

    [Fact]
    public void MigratesTheLegacyFolderOnce()
    {
        using var temp = new TempFolder();
        // The variable is restored in finally, so later tests see the previous data folder even
        // when an assertion fails.
        var before = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", temp.Path);
        try
        {
            // The legacy file is copied into the default folder and left in place; a second
            // migration keeps the first copy even after the legacy file changes.
            var legacy = temp.Write("HellgraveLauncher/Cliente/init.lua", "old");
            Settings.Folder = Settings.DefaultFolder;
            Settings.MigrateDefaultFolder();
            Assert.Equal("old", File.ReadAllText(Path.Combine(Settings.Folder, "Cliente", "init.lua")));
            Assert.True(File.Exists(legacy));

            File.WriteAllText(legacy, "newer");
            Settings.MigrateDefaultFolder();
            Assert.Equal("old", File.ReadAllText(Path.Combine(Settings.Folder, "Cliente", "init.lua")));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", before);
        }
    }
}
