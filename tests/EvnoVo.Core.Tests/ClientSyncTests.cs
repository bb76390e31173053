/*
 * Exercises ClientSync on real temporary folders: planning a mirror tree into a client folder,
 * applying that plan, refusing suspicious input, claiming a folder by its marker file, and filling
 * in assets from a checksummed base zip. Each test builds its own TempFolder. Plan or
 * MissingFromBase always runs first, and Apply or ExtractFromBase then acts only on the plan or
 * list it is given.
 */
using System.IO.Compression;
using System.Text;
using EvnoVo.Core;

namespace EvnoVo.Core.Tests;

public class ClientSyncTests
{
    /// <summary>
    /// A one-entry Servers table in init.lua form; the rewrite must replace only the quoted address
    /// after its single key, as the check on the written init.lua shows.
    /// </summary>
    private const string Init = "Servers = {\n  Zensarel = \"old.example:7171:1098\",\n}\n";

    [Fact]
    public void SyncsAClienteTreeIntoTheClientFolder()
    {
        using var temp = new TempFolder();
        var source = Path.Combine(temp.Path, "Cliente");
        var target = Path.Combine(temp.Path, "client");
        temp.Write("Cliente/init.lua", Init);
        temp.Write("Cliente/modules/game/a.lua", "a");
        temp.Write("Cliente/tools/secret.lua", "never copied");
        temp.Write("client/modules/gone.lua", "old");
        temp.Write("client/mine.txt", "the player's");

        // Expected plan: tools/secret.lua is not copied, the target-only modules/gone.lua is
        // deleted, mine.txt is left alone, and init.lua is rewritten rather than copied. That
        // makes 1 copy + 1 deletion + 1 init.lua = 3 files, and 1 byte of "a" plus the rewritten
        // init.lua in bytes, with the deletion adding none.
        var plan = ClientSync.Plan(source, target, "127.0.0.1:7172:1098", compareContent: false);
        Assert.Equal(["modules/game/a.lua"], plan.Copies.Select(copy => copy.Relative));
        Assert.Equal(["modules/gone.lua"], plan.Deletions);
        Assert.Equal(3, plan.TotalFiles);
        Assert.Equal(1 + plan.InitLua!.Length, plan.TotalBytes);

        var reports = new List<SyncProgress>();
        ClientSync.Apply(plan, source, target, new Inline(reports), CancellationToken.None);
        Assert.Equal("a", File.ReadAllText(Path.Combine(target, "modules/game/a.lua")));
        Assert.False(File.Exists(Path.Combine(target, "modules/gone.lua")));
        Assert.True(File.Exists(Path.Combine(target, "mine.txt")));
        Assert.Contains("Zensarel = \"127.0.0.1:7172:1098\",", File.ReadAllText(Path.Combine(target, "init.lua")));
        // The last report reads 3 of 3 files and every planned byte done, with an empty current
        // name.
        Assert.Equal(new SyncProgress(3, 3, plan.TotalBytes, plan.TotalBytes, ""), reports[^1]);

        // A second plan, now comparing content, finds nothing to do, so Apply left the target
        // matching the source.
        var again = ClientSync.Plan(source, target, "127.0.0.1:7172:1098", compareContent: true);
        Assert.Equal(0, again.TotalFiles);
    }

    [Fact]
    public void RefusesMoreDeletionsThanTheSourceHas()
    {
        // The source holds only init.lua while the target holds three module files the plan would
        // delete, so Plan throws instead of returning a plan.
        using var temp = new TempFolder();
        temp.Write("Cliente/init.lua", Init);
        foreach (var name in new[] { "a", "b", "c" })
            temp.Write($"client/modules/{name}.lua", name);

        Assert.Throws<InvalidDataException>(() => ClientSync.Plan(
            Path.Combine(temp.Path, "Cliente"), Path.Combine(temp.Path, "client"), "h:1:2", false));
    }

    [Theory]
    [InlineData("Servers = { Other = \"x\" }")]
    [InlineData("Zensarel = \"a\"\nZensarel = \"b\"")]
    public void InitLuaNeedsExactlyOneZensarelEntry(string text)
    {
        // A table without the key and a text with the key twice both throw; only exactly one entry
        // can be rewritten.
        Assert.Throws<InvalidDataException>(() => ClientSync.RewriteInitLua(Encoding.UTF8.GetBytes(text), "h:1:2"));
    }

    [Fact]
    public void ClaimsOnlyFoldersThatAreTheLaunchers()
    {
        // A folder that does not exist is created and marked, a folder with the legacy marker has
        // it replaced by the current marker, and a folder with files but neither marker is
        // refused.
        using var temp = new TempFolder();
        var fresh = Path.Combine(temp.Path, "fresh");
        ClientSync.ClaimClientFolder(fresh);
        Assert.True(File.Exists(Path.Combine(fresh, ClientSync.ClientMarker)));

        temp.Write("legacy/" + ClientSync.LegacyClientMarker, "");
        temp.Write("legacy/data/x", "");
        ClientSync.ClaimClientFolder(Path.Combine(temp.Path, "legacy"));
        Assert.True(File.Exists(Path.Combine(temp.Path, "legacy", ClientSync.ClientMarker)));
        Assert.False(File.Exists(Path.Combine(temp.Path, "legacy", ClientSync.LegacyClientMarker)));

        temp.Write("foreign/notes.txt", "");
        Assert.Throws<InvalidDataException>(() => ClientSync.ClaimClientFolder(Path.Combine(temp.Path, "foreign")));
    }

    [Fact]
    public void FillsInTheBaseAssetsAndRefusesABadArchive()
    {
        using var temp = new TempFolder();
        var target = Path.Combine(temp.Path, "client");
        temp.Write("client/Zensarel.exe", "installed");
        var zip = Path.Combine(temp.Path, "base.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            foreach (var name in new[] { "Zensarel.exe", "data/things/1098/things.dat", "readme.txt", "data/things/../../../evil.dat" })
                using (var writer = new StreamWriter(archive.CreateEntry(name).Open()))
                    writer.Write("base " + name);
        }
        var sha = TempFolder.Sha256(File.ReadAllBytes(zip));

        // The client folder already has the executable, so with no set only the absent entries are
        // listed; readme.txt never appears, and the path that climbs upward is listed here and
        // refused later. With an empty set, the executable already on disk is listed as well.
        var missing = ClientSync.MissingFromBase(zip, target, null);
        Assert.Equal(["data/things/1098/things.dat", "data/things/../../../evil.dat"], missing);
        Assert.Equal(["Zensarel.exe", "data/things/1098/things.dat", "data/things/../../../evil.dat"],
            ClientSync.MissingFromBase(zip, target, new HashSet<string>()));

        // A checksum that does not match the zip throws before anything is written into the
        // target.
        Assert.Throws<InvalidDataException>(() => ClientSync.ExtractFromBase(zip, new string('0', 64), target, missing, null, CancellationToken.None));
        Assert.False(File.Exists(Path.Combine(target, "data/things/1098/things.dat")));

        // Even with the right checksum, an entry whose path leaves the target throws and writes
        // nothing outside it.
        Assert.Throws<InvalidDataException>(() => ClientSync.ExtractFromBase(zip, sha, target, ["data/things/../../../evil.dat"], null, CancellationToken.None));
        Assert.False(File.Exists(Path.Combine(temp.Path, "evil.dat")));

        // With the right checksum and an entry inside the target, the file gets the zip entry's
        // content.
        ClientSync.ExtractFromBase(zip, sha, target, ["data/things/1098/things.dat"], null, CancellationToken.None);
        Assert.Equal("base data/things/1098/things.dat", File.ReadAllText(Path.Combine(target, "data/things/1098/things.dat")));
    }
}
