namespace EvnoVo.Core;

/// <summary>
/// What one client sync did, as a pure value: files and bytes planned
/// against how many are done, and the file in hand.
/// </summary>
public sealed record SyncProgress(
    int FilesDone,
    int FilesTotal,
    long BytesDone,
    long BytesTotal,
    string Current);
