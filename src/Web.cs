using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvnoVo.Core;

/// <summary>O estado que o launcher pinta na janela web.</summary>
public sealed record WebState(string Versao, string Estado, string Titulo, string Detalhe,
    double? Progresso, IReadOnlyList<string[]>? Meta, string Botao, string SubBotao,
    WebServer? Servidor, WebCharacter? Personagem, IReadOnlyList<WebNote> Noticias, Aviso? Aviso)
{
    /// <summary>
    /// Serialized as "tipo" so the window can tell state messages from "mensagem" ones.
    /// </summary>
    public string Tipo => "estado";
}

public sealed record WebServer(bool? Online, string Texto);

public sealed record WebCharacter(string Kicker, string Nome, string Detalhe);

public sealed record WebSection(string Titulo, IReadOnlyList<string> Itens);

public sealed record WebNote(string Data, string Quando, string Titulo, IReadOnlyList<WebSection> Secoes);

/// <summary>As mensagens da janela web e a serialização que viaja por dentro dela.</summary>
public static class WebBridge
{
    /// <summary>
    /// Only the first 20 notes in manifest order are sent; fewer pass through unchanged.
    /// </summary>
    private const int MaxNotes = 20;

    /// <summary>
    /// Web defaults give camelCase names, so the window reads keys like "versao" and "progresso".
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    public static string Json(WebState state) => JsonSerializer.Serialize(state, Options);

    public static string MessageJson(string text)
        => JsonSerializer.Serialize(new { tipo = "mensagem", texto = text }, Options);

    /// <summary>O comando que o front manda; null se a mensagem não traz um.</summary>
    public static string? Command(string json)
    {
        // Malformed text from the window is treated as no command rather than thrown to the
        // caller.
        try
        {
            using var document = JsonDocument.Parse(json);
            // Any valid JSON that is not an object, lacks "cmd", or has a non-string "cmd" yields
            // null, so callers only see text commands.
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("cmd", out var cmd)
                && cmd.ValueKind == JsonValueKind.String ? cmd.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>As notas que o manifesto traz, no formato que a janela pinta.</summary>
    public static IReadOnlyList<WebNote> Notes(IReadOnlyList<PatchNote> notes, System.Globalization.CultureInfo culture)
        => notes.Take(MaxNotes).Select(note =>
        {
            // Month abbreviation follows the given culture, so the same date renders differently
            // per language.
            var data = note.Date.ToString("MMM d, yyyy", culture);
            var quando = PatchNotes.RelativeDay(note.Date, null);
            var titulo = PatchNotes.Headline(note.Title);
            var secoes = note.Sections.Select(section => new WebSection(
                PatchNotes.Plain(section.Title),
                section.Items.Select(PatchNotes.Plain).ToArray())).ToArray();
            return new WebNote(data, quando, titulo, secoes);
        }).ToArray();
}
