using System.IO;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace EvnoVo.Core;

/// <summary>
/// Uma seção de changelog: título e itens.
/// </summary>
public sealed record PatchNoteSection(string Title, IReadOnlyList<string> Items);

/// <summary>Uma entrada de changelog: data, título, parágrafos e seções.</summary>
public sealed record PatchNote(DateOnly Date, string Title, IReadOnlyList<string> Paragraphs, IReadOnlyList<PatchNoteSection> Sections);

/// <summary>Version notes are a static API next to manifest.json.</summary>
public static class PatchNotes
{
    /// <summary>
    /// The leading slash replaces the whole path of the manifest URL, so only its scheme and host
    /// are kept.
    /// </summary>
    public const string ApiPath = "/patchnotes_api.php?lang=en";
    public const int MaxBytes = 2 * 1024 * 1024;
    public const int MaxNotes = 60;

    private static readonly HttpClient Http = CreateClient();

    /// <summary>Resolves an API path against the launcher manifest URL.</summary>
    public static Uri ApiUrl(string manifestUrl) => new(new Uri(manifestUrl), ApiPath);

    /// <summary>Natural relative date wording used by the launcher UI.</summary>
    public static string RelativeDay(DateOnly day, DateOnly? today = null)
    {
        // Future dates give a negative count and read as "today", the same as zero.
        int days = (today ?? DateOnly.FromDateTime(DateTime.Now)).DayNumber - day.DayNumber;
        return days switch
        {
            < 0 => "today",
            0 => "today",
            1 => "yesterday",
            < 7 => $"{days} days ago",
            _ => "on " + day.ToString("MMM d, yyyy",
                CultureInfo.GetCultureInfo("en-US")),
        };
    }

    /// <summary>Removes backtick markers from otherwise plain text.</summary>
    public static string Plain(string text) => text.Replace("`", "", StringComparison.Ordinal);

    /// <summary>Strips the title prefix and trailing date, which repeat the
    /// heading; the launcher shows a display heading instead.</summary>
    public static string Headline(string title)
    {
        // The prefix must open the string and the date must end it; for example "Zensarel: fixes
        // (2024-01-02)" becomes "fixes" and then "Fixes".
        string text = Regex.Replace(Plain(title),
            @"^Zensarel:\s*|\s*\(\d{4}-\d{2}-\d{2}\)$", "");
        // An empty result is returned as is, since text[0] would throw.
        return text.Length > 0 ? char.ToUpperInvariant(text[0]) + text[1..] : text;
    }

    /// <summary>Strict reader for the published field shape. It ignores
    /// unknown fields while rejecting missing or impossible data.</summary>
    public static IReadOnlyList<PatchNote> Parse(byte[] json)
    {
        using var document = JsonDocument.Parse(json);
        var notes = new List<PatchNote>();
        // Notes beyond the first 60 in server order are dropped before sorting, so an unsorted
        // feed can lose newer entries.
        foreach (JsonElement element in document.RootElement.GetProperty("notes")
            .EnumerateArray().Take(MaxNotes))
        {
            // A missing "date" property throws KeyNotFoundException, while a non-string or badly
            // formed date throws InvalidDataException.
            DateOnly day = element.GetProperty("date").GetString() is string raw
                && DateOnly.TryParseExact(raw, "yyyy-MM-dd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly date)
                ? date
                : throw new InvalidDataException("invalid date in the version notes");
            var sections = new List<PatchNoteSection>();
            foreach (JsonElement section in element.GetProperty("sections").EnumerateArray())
                sections.Add(new PatchNoteSection(
                    Text(section.GetProperty("title")),
                    Strings(section.GetProperty("items"))));
            notes.Add(new PatchNote(day,
                Text(element.GetProperty("title")),
                Strings(element.GetProperty("paragraphs")),
                sections));
        }
        // OrderByDescending is stable, so notes sharing a date keep their server order.
        return notes.OrderByDescending(note => note.Date).ToList();
    }

    public static async Task<IReadOnlyList<PatchNote>> FetchAsync(
        Uri url, CancellationToken cancellation)
    {
        // The launcher starts this load from a disposable window state; keep a
        // vanished server from holding a thread-pool continuation forever.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // The linked source ends the whole load after 20 seconds, whichever of header wait, body
        // read or caller cancellation comes first; the client's 30-second Timeout covers only the
        // request itself.
        deadline.CancelAfter(TimeSpan.FromSeconds(20));
        using HttpResponseMessage response = await Http.GetAsync(
            url, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
        response.EnsureSuccessStatusCode();
        await using Stream body = await response.Content.ReadAsStreamAsync(deadline.Token);
        using var buffer = new MemoryStream();
        byte[] chunk = new byte[16 * 1024];
        int read;
        while ((read = await body.ReadAsync(chunk, deadline.Token)) > 0)
        {
            // Checking before writing keeps the buffer at or under MaxBytes (2 MiB); a body of
            // exactly 2,097,152 bytes passes, one byte more throws.
            if (buffer.Length + read > MaxBytes)
                throw new InvalidDataException("version notes too large");
            buffer.Write(chunk, 0, read);
        }
        return Parse(buffer.ToArray());
    }

    /// <summary>
    /// JSON null becomes an empty string, but a number or object here throws
    /// InvalidOperationException.
    /// </summary>
    private static string Text(JsonElement element) => element.GetString() ?? "";

    private static List<string> Strings(JsonElement array) =>
        array.EnumerateArray().Select(Text).ToList();

    private static HttpClient CreateClient() => new()
    {
        Timeout = TimeSpan.FromSeconds(30),
        DefaultRequestHeaders =
        {
            // The version comes from metadata, so a new build needs no edit here.
            UserAgent =
            {
                new System.Net.Http.Headers.ProductInfoHeaderValue(
                    Brand.LauncherName,
                    typeof(PatchNotes).Assembly.GetName().Version!.ToString(3)),
            },
        },
    };
}
