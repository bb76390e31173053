using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace EvnoVo.Core;

/// <summary>
/// O personagem que o jogo acabou de gravar, lido de um arquivo só seu na pasta de dados do cliente. Este é o
/// contrato: lugar, nome, tamanho e campos. Ausente, grande demais, truncado ou malformado sai como se não houvesse
/// personagem gravado.
/// </summary>
public static partial class LastCharacterFile
{
    /// <summary>O nome é contrato com o client; mudar este arquivo sem mudar lá quebra a tela sem aviso.</summary>
    public const string FileName = "last_character.json";
    /// <summary>Acima disto o arquivo é ignorado.</summary>
    public const int MaxBytes = 16 * 1024;
    public const string WriteDirectoryVariable = "EXODUS_TEST_WRITEDIR";
    public const string EnterArgument = "--entrar";
    public const int AwakeningFromLevel = 1500;

    /// <summary>
    /// The name is trimmed before this test. It is ASCII only, 2 to 30 characters, starts with a
    /// letter, then letters, apostrophe, space or hyphen.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z][A-Za-z' \-]{1,29}$")]
    private static partial Regex CharacterName();
    /// <summary>
    /// A label is 1 to 40 letters or digits in any script, plus apostrophe, space, hyphen or dot.
    /// </summary>
    [GeneratedRegex(@"^[\p{L}\p{N}' \-\.]{1,40}$")]
    private static partial Regex Label();

    public static IReadOnlyList<string> ClientWriteDirectories()
    {
        string? simulated = Environment.GetEnvironmentVariable(WriteDirectoryVariable);
        // A non-empty variable replaces both client folders with this one.
        if (simulated is { Length: > 0 })
            return [simulated];
        // Callers get the folders in this order, the current brand first.
        string roaming = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OTClientV8");
        return
        [
            Path.Combine(roaming, "Zensarel"),
            // Pasta do cliente compilado antes da virada da marca.
            Path.Combine(roaming, "Exodus"),
        ];
    }

    public static LastCharacter? Read(string path, DateTimeOffset now)
    {
        FileInfo file = new(path);
        if (!file.Exists)
            return null;
        // The size is checked before reading, so an oversized file is never loaded into memory.
        if (file.Length > MaxBytes)
        {
            Log.Write($"ultimo personagem ignorado: {path} tem {file.Length} bytes");
            return null;
        }
        try
        {
            return Parse(File.ReadAllText(path), now);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Log.Write($"ultimo personagem ilegivel: {error.Message}");
            return null;
        }
    }

    public static LastCharacter? Parse(string json, DateTimeOffset now)
    {
        // This counts UTF-16 characters, not bytes, and it also guards callers that pass text
        // straight to Parse.
        if (json.Length > MaxBytes)
            return null;
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;
            // Only version exactly 1 is accepted. A missing, non-integer or other version means no
            // character.
            if (root.ValueKind is not JsonValueKind.Object || Integer(root, "version") is not 1)
                return null;
            string? name = Text(root, "name"), world = Text(root, "world");
            long? level = Integer(root, "level");
            DateTimeOffset? savedAt = Moment(root, "savedAt", now);
            if (name is null || !CharacterName().IsMatch(name)
                || world is null || !Label().IsMatch(world)
                || level is null or < 1 or > 100000 || savedAt is null)
                return null;
            string? vocation = Text(root, "vocation");
            string? classKey = Text(root, "classKey");
            return new LastCharacter(name, world, (int)level.Value,
                vocation is not null && Label().IsMatch(vocation) ? vocation : null,
                classKey is not null && ClassKeys.Contains(classKey) ? classKey : null,
                Outfit(root), Moment(root, "enteredAt", now) ?? savedAt.Value, savedAt.Value,
                Bounded(root, "awakeningLevel", 100000), Bounded(root, "prestige", 1000));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Marcos além do nível, como linha corrida: renascimento só aparece a partir do nível de despertar;
    /// prestígio aparece a partir desse nível ou quando é maior que zero.</summary>
    public static string ProgressText(LastCharacter character, IFormatProvider format, string awakening = "Awakening", string prestige = "Prestige")
    {
        List<string> parts = [];
        bool awakened = character.Level >= AwakeningFromLevel;
        // Below level 1500 awakening never shows, even if the file has it. Prestige 0 below that
        // level also stays hidden.
        if (awakened && character.AwakeningLevel is { } rebirth)
            parts.Add(awakening + " " + rebirth.ToString("N0", format));
        if (character.Prestige is { } standing && (awakened || standing > 0))
            parts.Add(prestige + " " + standing.ToString("N0", format));
        return string.Join("  ·  ", parts);
    }

    /// <summary>
    /// O mais recente dos dois pelo momento gravado; no empate vale o que veio do cliente. Sem um deles, fica o outro.
    /// </summary>
    public static LastCharacter? Newest(LastCharacter? fromClient, LastCharacter? remembered) =>
        fromClient is null ? remembered
        : remembered is null ? fromClient
        : fromClient.SavedAt >= remembered.SavedAt ? fromClient : remembered;

    public static readonly IReadOnlySet<string> ClassKeys = new HashSet<string>(StringComparer.Ordinal)
    {
        "archer", "astromancer", "bard", "berserker", "corsair", "death_knight", "druid", "guardian",
        "gunslinger", "hexblade", "monk", "necromancer", "priest", "rogue", "samurai", "sorcerer", "tamer",
    };

    public static string EnteredText(DateTimeOffset enteredAt, DateTimeOffset now)
    {
        TimeSpan elapsed = now - enteredAt;
        if (elapsed.TotalMinutes < 1) return "Entered just now";
        // Values are truncated: 59.9 minutes shows as "59 min", and 47 hours as "1 day".
        if (elapsed.TotalHours < 1) return $"Entered {(int)elapsed.TotalMinutes} min ago";
        if (elapsed.TotalDays < 1) return $"Entered {(int)elapsed.TotalHours} h ago";
        // TotalDays is at least 1 here, so the singular text covers 1.0 to just under 2.0 days.
        return (int)elapsed.TotalDays == 1 ? "Entered 1 day ago" : $"Entered {(int)elapsed.TotalDays} days ago";
    }

    public static string? EmblemPath(string clientDirectory, string? classKey) =>
        classKey is not null && ClassKeys.Contains(classKey)
            ? Path.Combine(clientDirectory, "data", "images", "ui", "class_modal", "emblem", classKey + ".png")
            : null;

    // Tudo o que o jogo não tem não quebra a tela: sai como ausente e a tela mostra o que tem.
    private static string? Text(JsonElement root, string property) =>
        root.TryGetProperty(property, out JsonElement element) && element.ValueKind is JsonValueKind.String
            ? element.GetString()?.Trim() : null;

    private static long? Integer(JsonElement root, string property) =>
        root.TryGetProperty(property, out JsonElement element) && element.ValueKind is JsonValueKind.Number
            && element.TryGetInt64(out long value) ? value : null;

    private static readonly DateTimeOffset Earliest = new(2020, 1, 1, 0, 0, 0, TimeSpan.Zero);

    // Nada antes de 2020 e nada mais que um dia além do relógio de quem lê.
    private static DateTimeOffset? Moment(JsonElement root, string property, DateTimeOffset now) =>
        Integer(root, property) is { } seconds && seconds >= Earliest.ToUnixTimeSeconds()
            && seconds <= now.AddDays(1).ToUnixTimeSeconds()
            ? DateTimeOffset.FromUnixTimeSeconds(seconds) : null;

    // Roupa só inteira: tipo entre 1 e 65535, as demais partes entre 0 e 255; qualquer falta descarta a roupa.
    private static CharacterOutfit? Outfit(JsonElement root)
    {
        if (!root.TryGetProperty("outfit", out JsonElement outfit) || outfit.ValueKind is not JsonValueKind.Object)
            return null;
        long?[] parts = new[] { "type", "head", "body", "legs", "feet", "addons" }.Select(part => Integer(outfit, part)).ToArray();
        // "is not > 0" also rejects a missing type, and "is not >= 0" rejects a missing part.
        if (parts[0] is not > 0 or > ushort.MaxValue
            || parts.Skip(1).Any(part => part is not >= 0 or > byte.MaxValue))
            return null;
        // The checks above have already rejected every null, so the ! operators cannot fail.
        return new CharacterOutfit((int)parts[0]!.Value, (int)parts[1]!.Value, (int)parts[2]!.Value, (int)parts[3]!.Value, (int)parts[4]!.Value, (int)parts[5]!.Value);
    }

    // Marco entre zero e o teto dado; fora disso ou ausente, não há marco.
    private static int? Bounded(JsonElement root, string property, int maximum) =>
        Integer(root, property) is { } standing && standing is >= 0 && standing <= maximum ? (int)standing : null;
}
