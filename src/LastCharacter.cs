namespace EvnoVo.Core;

/// <summary>A roupa do personagem: tipo, cores da cabeça, corpo, pernas e pés, e addons.</summary>
public sealed record CharacterOutfit(int Type, int Head, int Body, int Legs, int Feet, int Addons);

/// <summary>O último personagem que o jogo gravou, como LastCharacterFile o lê.</summary>
public sealed record LastCharacter(string Name, string World, int Level, string? Vocation, string? ClassKey,
    CharacterOutfit? Outfit, DateTimeOffset EnteredAt, DateTimeOffset SavedAt, int? AwakeningLevel, int? Prestige);
