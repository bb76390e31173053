using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace EvnoVo.Core;

/// <summary>
/// The client folder as the launcher keeps it: what the channel carries,
/// what the player adds by hand, and what a file changed means.
/// </summary>
public static partial class ClientSync
{
    /// <summary>The channel's own connection: the one file with an address in it.</summary>
    public const string InitLua = "init.lua";

    /// <summary>The client this launcher installs and the one Start runs.</summary>
    public const string ClientExecutable = "Zensarel.exe";

    /// <summary>The only name a marker file is read back under, once stamped.</summary>
    public const string ClientMarker = ".evnovo-cliente";

    // The executable and the stamp the old launcher left in its folders.
    public const string LegacyClientExecutable = "Exodus_Client.exe";
    public const string LegacyClientMarker = ".allelin-launcher-cliente";

    // What OTClient keeps inside the game folder that is not game: tests,
    // tools, logs, captures, debugger symbols, keys and local config must
    // never reach players, and neither may a path with a backslash.
    [GeneratedRegex(@"(^|/)(tests?|tools|logs?|records|screenshots|\.git)(/|$)|\.(log|tmp|bak|pdb|obj|pem|key|pfx|p12)$|(^|/)(\.env[^/]*|config\.otml)$|\\")]
    private static partial Regex Excluded();

    // Only the top-level directories the channel carries are the client,
    // plus init.lua. Everything else at the root is the player's, never
    // ours to delete.
    [GeneratedRegex(@"^(data|layouts|mods|modules)/|^init\.lua$")]
    private static partial Regex FromRepository();

    // The Tibia assets the base zip carries: one exe per game version,
    // the .dll runtimes beside them, and data/things.
    [GeneratedRegex(@"^[^/]+\.(exe|dll)$|^data/things/")]
    private static partial Regex FromBase();

    // The sprites come from the base zip, never from the repository.
    [GeneratedRegex(@"^data/things/")]
    private static partial Regex Things();

    // The one entry of init.lua that localizes the channel: its own
    // Servers argument, pointed at the launcher's address. Exactly one
    // may exist or the write is refused.
    [GeneratedRegex(@"(Zensarel\s*=\s*"")[^""]*("")")]
    private static partial Regex ZensarelServer();

    /// <summary>
    /// A managed path has to sit under a channel folder or be init.lua, match no exclusion, and lie
    /// outside data/things. So data/things is never copied from the repository or deleted as
    /// missing from it.
    /// </summary>
    public static bool IsManaged(string relative) =>
        FromRepository().IsMatch(relative)
        && !Excluded().IsMatch(relative)
        && !Things().IsMatch(relative);

    /// <summary>Whether a client file is in the base zip as well as the repository.</summary>
    public static bool IsFromBase(string relative) => FromBase().IsMatch(relative);

    /// <summary>The executable Start and the claim check act on.</summary>
    public static string? FindClientExecutable(string clientDirectory) =>
        new[] { ClientExecutable, LegacyClientExecutable }
            .Select(name => Path.Combine(clientDirectory, name))
            .FirstOrDefault(File.Exists);

    // What init.lua becomes with the launcher's address, whitespace and
    // separators untouched; any file without exactly one Zensarel
    // Servers entry is refused, never guessed at.
    public static byte[] RewriteInitLua(byte[] original, string address)
    {
        var text = Encoding.UTF8.GetString(original);
        // Zero matches and two or more matches both throw, so the address is never written to the
        // wrong entry or to none.
        var count = ZensarelServer().Matches(text).Count;
        if (count != 1)
        {
            throw new InvalidDataException(
                $"init.lua needs exactly one Zensarel entry in Servers, found {count}");
        }

        // Groups 1 and 2 keep the key, the equals sign and the quotes as they were, so only the
        // text between the quotes changes.
        return Encoding.UTF8.GetBytes(ZensarelServer().Replace(
            text, match => match.Groups[1].Value + address + match.Groups[2].Value));
    }

    /// <summary>
    /// What a Cliente/ tree on the server holds (forward slashes) against
    /// a client folder: which files would be copied (those differing by
    /// size, otherwise by content when compareContent holds or else by
    /// modification time), init.lua with the launcher's address written
    /// over, and the managed files the source does not carry.
    /// </summary>
    public static SyncPlan Plan(string sourceClient, string target, string address, bool compareContent)
    {
        RefuseLinks(target);
        var sourceFiles = ManagedFiles(sourceClient);
        if (!sourceFiles.Contains(InitLua))
        {
            throw new InvalidDataException("The source has no Cliente/init.lua");
        }

        var copies = new List<SyncCopy>();
        // Ordinal order keeps the copy list, and so the progress sequence, the same from run to
        // run.
        foreach (var relative in sourceFiles.Order(StringComparer.Ordinal))
        {
            // init.lua is never copied as it stands; it always goes through RewriteInitLua below.
            if (relative == InitLua)
            {
                continue;
            }

            var source = new FileInfo(Path.Combine(sourceClient, relative));
            var destination = new FileInfo(Path.Combine(target, relative));
            if (NeedsCopy(source, destination, compareContent))
            {
                copies.Add(new SyncCopy(relative, source.Length));
            }
        }

        var rewrittenInit = RewriteInitLua(
            File.ReadAllBytes(Path.Combine(sourceClient, InitLua)), address);
        var currentInit = Path.Combine(target, InitLua);
        // The rewritten bytes are compared rather than the source's, so an init.lua already
        // holding this address causes no write.
        var initDiffers = !File.Exists(currentInit)
            || !File.ReadAllBytes(currentInit).AsSpan().SequenceEqual(rewrittenInit);

        // The source's file count bounds the deletions: a channel whose
        // Cliente/ enumerates to almost nothing must not wipe a player's
        // whole client — anything past it means the source, not the
        // client, is wrong.
        var deletions = Directory.Exists(target)
            ? ManagedFiles(target).Where(relative => !sourceFiles.Contains(relative))
                .Order(StringComparer.Ordinal).ToList()
            : [];
        // Equal counts still pass: a source of 100 files may remove up to 100 managed files, and
        // 101 refuses the whole plan before Apply touches anything.
        if (deletions.Count > sourceFiles.Count)
        {
            throw new InvalidDataException(
                $"The channel would delete {deletions.Count} client files and " +
                $"only has {sourceFiles.Count}; update refused");
        }

        return new SyncPlan(copies, deletions, initDiffers ? rewrittenInit : null);
    }

    /// <summary>
    /// Stamps a fresh installation's folder as the launcher's own. Refuses
    /// a folder with content it did not create, so a path that already
    /// exists without a stamp is someone else's files.
    /// </summary>
    public static void ClaimClientFolder(string target)
    {
        var marker = Path.Combine(target, ClientMarker);
        if (File.Exists(marker))
        {
            return;
        }

        // An installation of the old launcher's keeps working: its
        // stamp is renamed rather than asked of the player again.
        var legacy = Path.Combine(target, LegacyClientMarker);
        if (File.Exists(legacy))
        {
            // The rename keeps the folder's claim without checking its contents, because an old
            // stamp already marked it as the launcher's.
            File.Move(legacy, marker);
            return;
        }

        // A folder that exists but is empty may still be claimed; only a folder that already holds
        // entries is refused.
        if (Directory.Exists(target) && Directory.EnumerateFileSystemEntries(target).Any())
        {
            throw new InvalidDataException(
                $"{target} already has files and was not created by the launcher; " +
                "choose an empty folder for the client");
        }

        Directory.CreateDirectory(target);
        File.WriteAllText(marker, "client folder managed by EvnoVo");
    }

    /// <summary>
    /// Refuses any link under the client: Apply's every filesystem call
    /// follows links, so a junction hidden in data or mods could make
    /// the copies and the deletions land outside the folder. The folder
    /// itself may not be one either.
    /// </summary>
    public static void RefuseLinks(string target)
    {
        var root = new DirectoryInfo(target);
        if (root.Exists && root.Attributes.HasFlag(FileAttributes.ReparsePoint))
        {
            throw new InvalidDataException($"{root.FullName} is a link; the launcher does not sync through links");
        }

        // Only the channel folders are walked, since nothing outside them is ever copied or
        // deleted.
        var pending = new Stack<DirectoryInfo>(ManagedFolders
            .Select(folder => new DirectoryInfo(Path.Combine(target, folder)))
            .Where(folder => folder.Exists));
        while (pending.Count > 0)
        {
            var directory = pending.Pop();
            if (directory.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                throw new InvalidDataException(
                    $"{directory.FullName} is a link; the launcher does not sync through links");
            }

            // AttributesToSkip None makes hidden and system entries show up as well, so a link
            // cannot hide behind those flags. IgnoreInaccessible false makes an unreadable folder
            // throw instead of going unchecked.
            foreach (var entry in directory.EnumerateFileSystemInfos("*", new EnumerationOptions
            {
                AttributesToSkip = FileAttributes.None,
                IgnoreInaccessible = false,
            }))
            {
                if (entry.Attributes.HasFlag(FileAttributes.ReparsePoint))
                {
                    throw new InvalidDataException(
                        $"{entry.FullName} is a link; the launcher does not sync through links");
                }

                if (entry is DirectoryInfo folder)
                {
                    pending.Push(folder);
                }
            }
        }
    }

    /// <summary>
    /// Carries out a plan's file system work in order: copying creates
    /// the folders it needs, deletions run after, and init.lua is
    /// written last.
    /// </summary>
    public static void Apply(SyncPlan plan, string sourceClient, string target, IProgress<SyncProgress>? progress, CancellationToken cancellation)
    {
        int done = 0;
        long bytes = 0;
        void Report(string current) =>
            progress?.Report(new SyncProgress(done, plan.TotalFiles, bytes, plan.TotalBytes, current));
        foreach (var copy in plan.Copies)
        {
            cancellation.ThrowIfCancellationRequested();
            Report(copy.Relative);
            var destination = Path.Combine(target, copy.Relative);
            // The null-forgiving operator holds because destination always sits under target, so
            // it has a parent.
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(Path.Combine(sourceClient, copy.Relative), destination, overwrite: true);
            done++;
            bytes += copy.Bytes;
        }

        foreach (var relative in plan.Deletions)
        {
            cancellation.ThrowIfCancellationRequested();
            Report(relative);
            // Deleting comes after every copy, so a failure part way leaves extra files behind and
            // never leaves a file missing.
            File.Delete(Path.Combine(target, relative));
            done++;
        }

        if (plan.InitLua is not null)
        {
            Report(InitLua);
            // init.lua is written last, so an interrupted sync keeps the old address until the
            // rest of the files are in place.
            File.WriteAllBytes(Path.Combine(target, InitLua), plan.InitLua);
            done++;
            // Deletions add to done but not to bytes, because TotalBytes counts only bytes
            // written.
            bytes += plan.InitLua.Length;
        }

        // An empty Current marks the end: every step is done and no file is in hand.
        Report("");
    }

    /// <summary>
    /// The base zip's Tibia assets a client folder has not got. With
    /// <paramref name="publishedPaths"/> given, a base file the
    /// repository does not publish also counts when its length differs;
    /// null means only missing files are filled in.
    /// </summary>
    public static IReadOnlyList<string> MissingFromBase(string baseZip, string target, IReadOnlySet<string>? publishedPaths)
    {
        using var archive = ZipFile.OpenRead(baseZip);
        return archive.Entries
            .Where(entry => entry.Name.Length > 0 && IsFromBase(entry.FullName))
            .Where(entry =>
            {
                var file = new FileInfo(Path.Combine(target, entry.FullName));
                if (!file.Exists)
                {
                    return true;
                }

                // A file the repository publishes is left alone; any other
                // base file is replaced when its length differs.
                return publishedPaths is not null
                    && !publishedPaths.Contains(entry.FullName)
                    && file.Length != entry.Length;
            })
            .Select(entry => entry.FullName)
            .ToList();
    }

    /// <summary>
    /// Copies the named entries out of the base zip under the game
    /// folder, refusing any that would land outside it. The whole
    /// archive is checked against the digest before any entry opens.
    /// </summary>
    public static void ExtractFromBase(string baseZip, string expectedSha256, string target, IReadOnlyCollection<string> entries, IProgress<SyncProgress>? progress, CancellationToken cancellation)
    {
        // The digest is taken over the whole file and the stream is closed before the archive is
        // opened again for reading, so no entry is written from an archive that failed the check.
        using (var compressed = File.OpenRead(baseZip))
        {
            var found = Convert.ToHexStringLower(SHA256.HashData(compressed));
            if (!found.Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException($"base.zip has sha256 {found}, expected {expectedSha256}");
            }
        }

        var root = Path.GetFullPath(target) + Path.DirectorySeparatorChar;
        using var archive = ZipFile.OpenRead(baseZip);
        var chosen = archive.Entries.Where(entry => entries.Contains(entry.FullName)).ToList();
        var bytesTotal = chosen.Sum(entry => entry.Length);
        var bytesDone = 0L;
        var done = 0;
        foreach (var entry in chosen)
        {
            cancellation.ThrowIfCancellationRequested();
            var destination = Path.GetFullPath(Path.Combine(target, entry.FullName));
            // Comparing without regard to case matches Windows paths; the trailing separator on
            // root keeps a sibling such as "Client2" from passing as inside "Client". Entry names
            // come from the archive, so "../" segments are caught only after GetFullPath resolves
            // them.
            if (!destination.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("entry outside the client folder: " + entry.FullName);
            }

            // Progress is reported before the extract, so done counts finished entries and Current
            // names the one in progress.
            progress?.Report(new SyncProgress(done, chosen.Count, bytesDone, bytesTotal, entry.FullName));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            entry.ExtractToFile(destination, overwrite: true);
            done++;
            bytesDone += entry.Length;
        }

        progress?.Report(new SyncProgress(done, chosen.Count, bytesDone, bytesTotal, ""));
    }

    // The top-level folders RefuseLinks walks.
    private static readonly string[] ManagedFolders = ["data", "layouts", "mods", "modules"];
    // No reparse point inside: FileInfo.Length and ReadAllBytes follow
    // links, so a link to a file of equal length would compare as
    // unchanged; managed files are always real files.
    private static readonly EnumerationOptions AllFilesSkippingLinks = new()
    {
        RecurseSubdirectories = true,
        AttributesToSkip = FileAttributes.ReparsePoint,
        IgnoreInaccessible = false,
    };

    private static HashSet<string> ManagedFiles(string root)
    {
        // Case-insensitive, so "Data/x.lua" in the source and "data/x.lua" on disk count as one
        // file and the disk copy is not planned for deletion.
        var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in Directory.EnumerateFiles(root, "*", AllFilesSkippingLinks))
        {
            // Paths are turned to forward slashes before matching, because every pattern above is
            // written with '/'.
            var relative = Path.GetRelativePath(root, path).Replace(Path.DirectorySeparatorChar, '/');
            if (IsManaged(relative))
            {
                files.Add(relative);
            }
        }

        return files;
    }

    private static bool NeedsCopy(FileInfo source, FileInfo destination, bool compareContent)
    {
        if (!destination.Exists || destination.Length != source.Length)
        {
            return true;
        }

        // With equal lengths, content hashing is exact but reads both files, while the timestamp
        // test is cheap. Without compareContent, a destination only touched since the last copy is
        // copied again.
        return compareContent
            ? !SameContent(source, destination)
            : destination.LastWriteTimeUtc != source.LastWriteTimeUtc;
    }

    private static bool SameContent(FileInfo left, FileInfo right)
    {
        using var first = left.OpenRead();
        using var second = right.OpenRead();
        return SHA256.HashData(first).AsSpan().SequenceEqual(SHA256.HashData(second));
    }
}

/// <summary>
/// A release channel: its id, its label and the ref it follows.
/// </summary>
public sealed record Channel(string Id, string Label, string Ref);
