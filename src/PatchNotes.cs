namespace EvnoVo.Core;

/// <summary>
/// Uma seção de changelog: título e itens.
/// </summary>
public sealed record PatchNoteSection(string Title, IReadOnlyList<string> Items);

/// <summary>Uma entrada de changelog: data, título, parágrafos e seções.</summary>
public sealed record PatchNote(DateOnly Date, string Title, IReadOnlyList<string> Paragraphs, IReadOnlyList<PatchNoteSection> Sections);
