namespace EvnoVo.Core;

/*
 * What the last successful game-data update left behind: which commit, how much it
 * moved, and when.
 */
public sealed record LastUpdate(string Channel, string Commit, int Files, long Bytes, double Seconds,
    DateTimeOffset FinishedAt);
