namespace EvnoVo.Core;

/* Play rates as the server states them; empty when the server sends none. */
public sealed record ServerRates(string Experience, string Skill, string Loot, string Magic, string Spawn);
