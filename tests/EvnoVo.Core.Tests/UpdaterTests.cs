/*
 * Runs Updater end to end against LocalHttp: a channel is published as a manifest plus files,
 * RunAsync fills the mirror, syncs the game folder, fills in base assets and saves the record.
 * Further tests check that a corrupt download leaves the installed game and saved commit
 * untouched, that an unknown channel fails, and that LaunchClient starts the client in its folder.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using EvnoVo.Core;

namespace EvnoVo.Core.Tests;

public class UpdaterTests
{
    /// <summary>Publishes a Cliente tree and a base zip as the channel "main" on the local server.</summary>
    private static void Publish(LocalHttp http, Dictionary<string, byte[]> files, string commit, string? corrupt = null)
    {
        // The property names match the manifest fields; base is escaped because it is a C#
        // keyword.
        var manifest = new
        {
            commit,
            @base = "base.zip",
            files = files.Select(file => new { path = file.Key, size = file.Value.Length, sha256 = TempFolder.Sha256(file.Value) }),
        };
        // Clearing first makes a file dropped from the channel answer 404 instead of its old
        // bytes.
        http.Files.Clear();
        http.Files["/main/manifest.json"] = JsonSerializer.SerializeToUtf8Bytes(manifest);
        foreach (var file in files)
            http.Files["/main/" + file.Key] = file.Key == corrupt ? file.Value.Reverse().ToArray() : file.Value;
    }

    private static byte[] BaseZip()
    {
        using var buffer = new MemoryStream();
        using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            // The zip holds the executable and things.dat, so the first install takes both from
            // it.
            foreach (var name in new[] { ClientSync.ClientExecutable, "data/things/1098/things.dat" })
                using (var writer = new StreamWriter(archive.CreateEntry(name).Open()))
                    writer.Write("base " + name);
        }
        return buffer.ToArray();
    }

    /// <summary>
    /// init.lua carries another address, which the sync must replace with the settings' Address.
    /// </summary>
    private static Dictionary<string, byte[]> Channel() => new()
    {
        ["init.lua"] = "Servers = { Zensarel = \"official:7171:1098\" }"u8.ToArray(),
        ["modules/game/a.lua"] = "a"u8.ToArray(),
        ["modules/game/b.lua"] = "b"u8.ToArray(),
        ["base.zip"] = BaseZip(),
    };

    private static Settings Pointed(TempFolder temp, LocalHttp http) => new()
    {
        Server = http.Root,
        Address = "127.0.0.1:7172:1098",
        ClientFolder = Path.Combine(temp.Path, "game"),
    };

    [Fact]
    public async Task InstallsTheChannelAndThenFollowsIt()
    {
        using var temp = new TempFolder();
        using var http = new LocalHttp();
        var files = Channel();
        Publish(http, files, "c1");
        var settings = Pointed(temp, http);
        var game = settings.ClientFolder;

        // The record counts 5 files: copies of a.lua and b.lua, the rewritten init.lua, and the
        // two base entries; base.zip itself stays in the mirror.
        await Updater.RunAsync(settings, false, null, CancellationToken.None);

        Assert.Equal("a", File.ReadAllText(Path.Combine(game, "modules/game/a.lua")));
        Assert.Equal("Servers = { Zensarel = \"127.0.0.1:7172:1098\" }", File.ReadAllText(Path.Combine(game, "init.lua")));
        Assert.Equal("base Zensarel.exe", File.ReadAllText(Path.Combine(game, ClientSync.ClientExecutable)));
        Assert.True(File.Exists(Path.Combine(game, "data/things/1098/things.dat")));
        Assert.True(File.Exists(Path.Combine(game, ClientSync.ClientMarker)));
        var saved = Settings.Load();
        Assert.Equal("c1", saved.AppliedCommit);
        Assert.Equal(("estavel", "c1", 5), (saved.LastUpdate!.Channel, saved.LastUpdate.Commit, saved.LastUpdate.Files));

        files.Remove("modules/game/a.lua");
        files["modules/game/b.lua"] = "b, longer"u8.ToArray();
        Publish(http, files, "c2");
        var reports = new List<SyncProgress>();
        // With verify, the second run deletes a.lua and copies the 9 bytes of b.lua; init.lua is
        // unchanged and nothing is missing from the base, so 2 files and 9 bytes.
        await Updater.RunAsync(settings, true, new Inline(reports), CancellationToken.None);

        Assert.False(File.Exists(Path.Combine(game, "modules/game/a.lua")));
        Assert.False(File.Exists(Path.Combine(Updater.MirrorFolder, "modules/game/a.lua")));
        Assert.Equal("b, longer", File.ReadAllText(Path.Combine(game, "modules/game/b.lua")));
        Assert.Equal((2, 9L), (settings.LastUpdate!.Files, settings.LastUpdate.Bytes));
        Assert.Contains(reports, report => report.Current == "modules/game/b.lua");
    }

    [Fact]
    public async Task RefusesAFileThatIsNotTheManifestsAndLeavesTheClient()
    {
        using var temp = new TempFolder();
        using var http = new LocalHttp();
        var files = Channel();
        Publish(http, files, "c1");
        var settings = Pointed(temp, http);
        await Updater.RunAsync(settings, false, null, CancellationToken.None);

        files["modules/game/b.lua"] = "b, changed"u8.ToArray();
        // The corrupt download throws inside PlayerSync.ApplyAsync, before the client sync and the
        // save, so the game keeps b and the saved commit stays c1.
        Publish(http, files, "c2", corrupt: "modules/game/b.lua");
        await Assert.ThrowsAsync<InvalidDataException>(() => Updater.RunAsync(settings, false, null, CancellationToken.None));

        Assert.Equal("b", File.ReadAllText(Path.Combine(settings.ClientFolder, "modules/game/b.lua")));
        Assert.Equal("c1", Settings.Load().AppliedCommit);

        settings.Channel = "nenhum";
        // An unknown channel id throws KeyNotFoundException out of RunAsync.
        await Assert.ThrowsAsync<KeyNotFoundException>(() => Updater.RunAsync(settings, false, null, CancellationToken.None));
    }

    [Fact]
    public void LaunchesTheInstalledClient()
    {
        using var temp = new TempFolder();
        var settings = new Settings { ClientFolder = Path.Combine(temp.Path, "game") };
        Directory.CreateDirectory(settings.ClientFolder);
        // Without the executable, LaunchClient throws before starting anything.
        Assert.Throws<InvalidOperationException>(() => Updater.LaunchClient(settings, true));

        // The client's stand-in records the arguments it was started with, in its own folder.
        var client = temp.Write("game/" + ClientSync.ClientExecutable, "#!/bin/sh\necho \"$@\" > arguments.txt\n");
        // Off Windows the script needs the execute bit, since the process is started directly
        // without the shell.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(client, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        using (var process = Updater.LaunchClient(settings, true))
            process.WaitForExit();

        // The file lands in the client folder, showing both the working directory and the enter
        // argument.
        Assert.Equal(LastCharacterFile.EnterArgument, File.ReadAllText(Path.Combine(settings.ClientFolder, "arguments.txt")).Trim());
    }
}
