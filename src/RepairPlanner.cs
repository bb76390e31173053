using System.IO;
using System.Text.Json;

namespace EvnoVo.Core;

/// <summary>One client file from manifest.json.</summary>
public sealed record ManifestFile(string Path, long Size, string Sha256);

/// <summary>
/// The client file catalog, with an optional self-update entry.
/// </summary>
public sealed record ClientManifest(
    string Commit,
    string Base,
    IReadOnlyList<ManifestFile> Files,
    LauncherEntry? Launcher = null);

/// <summary>One repair step: move a file to where the manifest places it.</summary>
public sealed record FileMove(string From, ManifestFile To);

/// <summary>What one repair will do before touching a single file.</summary>
public sealed record PlayerPlan(
    IReadOnlyList<ManifestFile> Downloads,
    IReadOnlyList<string> Deletions,
    IReadOnlyList<FileMove> Moves)
{
    /// <summary>Plans without moves.</summary>
    public PlayerPlan(IReadOnlyList<ManifestFile> downloads,
        IReadOnlyList<string> deletions)
        : this(downloads, deletions, Array.Empty<FileMove>())
    {
    }

    /// <summary>
    /// Only downloads cost bytes; deletions and moves add nothing.
    /// </summary>
    public long TotalBytes => Downloads.Sum(file => file.Size);

    /// <summary>A move is one item to update, not two.</summary>
    public int TotalFiles => Downloads.Count + Deletions.Count + Moves.Count;
}
