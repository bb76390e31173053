namespace EvnoVo.Core;

/// <summary>
/// Aviso abrindo a janela: uma atualização ou notas que esta máquina ainda não viu.
/// </summary>
public sealed record Aviso(string Titulo, string Linha, string Botao);

public static class Novidades
{
    public const string TituloVersao = "New Zensarel update";
    public const string TituloNotas = "What's new in Zensarel";
    public const string Botao = "Update and play";

    /// <summary>
    /// Atualiza as marcas e dá o aviso cabível; nulo quando a máquina já viu tudo. Uma linha só, porque é o que
    /// cabe na faixa.
    /// </summary>
    public static Aviso? Verificar(Settings settings, string? remoteCommit, IReadOnlyList<PatchNote> notes)
    {
        // notes[0] is taken as the newest note.
        string? newestNote = notes.Count > 0 ? notes[0].Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : null;
        // Without an applied commit there is never an update notice. A given remote commit is
        // announced only once, because it is then stored in NotifiedVersion.
        bool newVersion = settings.AppliedCommit is not null && !string.IsNullOrEmpty(remoteCommit)
            && remoteCommit != settings.AppliedCommit && remoteCommit != settings.NotifiedVersion;
        // The dates are yyyy-MM-dd, so ordinal order matches date order.
        bool newNotes = newestNote is not null && settings.NotifiedNotes is not null
            && string.CompareOrdinal(newestNote, settings.NotifiedNotes) > 0;
        // Sem marca gravada, a nota mais nova vira a linha de base e não é novidade.
        if (newestNote is not null && (settings.NotifiedNotes is null || newNotes))
            settings.NotifiedNotes = newestNote;
        if (newVersion)
            settings.NotifiedVersion = remoteCommit;

        // The settings have already been changed here, so the caller must save them or the notice
        // repeats.
        return newVersion || newNotes ? Montar(newVersion, notes) : null;
    }

    public static Aviso Montar(bool newVersion, IReadOnlyList<PatchNote> notes) =>
        new(newVersion ? TituloVersao : TituloNotas, Line(notes.Count > 0 ? notes[0] : null), Botao);

    private static string Line(PatchNote? note)
    {
        // This is the first non-blank item across all sections in order. Without one, the generic
        // line is used.
        string? firstItem = note?.Sections.SelectMany(section => section.Items).FirstOrDefault(text => !string.IsNullOrWhiteSpace(text));
        return firstItem is not null ? PatchNotes.Plain(firstItem).Trim()
            : "There is news for you. Open the launcher to read it.";
    }
}
