namespace EvnoVo.Core;

/// <summary>One file ClientSync copies from the channel, with its size.</summary>
public sealed record SyncCopy(string Relative, long Bytes);

/// <summary>
/// What one client sync will do: the copies, the deletions, and init.lua's new bytes when it
/// changes.
/// </summary>
public sealed record SyncPlan(IReadOnlyList<SyncCopy> Copies, IReadOnlyList<string> Deletions, byte[]? InitLua)
{
    /// <summary>Deletions and init.lua count as files like the copies.</summary>
    public int TotalFiles => Copies.Count + Deletions.Count + (InitLua is null ? 0 : 1);

    /// <summary>Only written bytes count: the copies and init.lua, never a deletion.</summary>
    public long TotalBytes => Copies.Sum(copy => copy.Bytes) + (InitLua?.Length ?? 0);
}
