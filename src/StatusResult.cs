namespace EvnoVo.Core;

/// <summary>
/// Counts and sizes are 0 and names are "" whenever the server omits them.
/// </summary>
public sealed record ServerInfo(
    string ServerName,
    string ClientVersion,
    long UptimeSeconds,
    int PlayersOnline,
    int PlayersMax,
    int PlayersPeak,
    int Monsters,
    int Npcs,
    string MapName,
    int MapWidth,
    int MapHeight,
    ServerRates Rates,
    string Motd);

/* A reachable server with an unreadable reply keeps its ping and explains the failure. */
public sealed record StatusResult(bool Online, int? PingMs, ServerInfo? Info, string? Error);
