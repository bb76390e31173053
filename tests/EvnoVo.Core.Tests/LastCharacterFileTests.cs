/*
 * Checks how LastCharacterFile reads the JSON the game leaves behind, how it returns null instead
 * of throwing for anything outside the expected shape, how it words the time since entry, and how
 * it picks the newer of two records. A fixed Now keeps every relative time stable.
 */
using System.Globalization;
using EvnoVo.Core;

namespace EvnoVo.Core.Tests;

public class LastCharacterFileTests
{
    private static readonly DateTimeOffset Now = new(2026, 12, 13, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// The name is padded with spaces that the reader must trim, savedAt sits two hours before Now,
    /// and extra is spliced in before the closing brace.
    /// </summary>
    private static string Json(string name = "Aldo Ferro", int version = 1, string extra = "") =>
        $$"""
        {"version": {{version}}, "name": " {{name}} ", "world": "Zensarel", "level": 1600, "vocation": "Monk",
         "classKey": "monk", "savedAt": {{Now.AddHours(-2).ToUnixTimeSeconds()}}, "awakeningLevel": 3, "prestige": 0,
         "outfit": {"type": 128, "head": 1, "body": 2, "legs": 3, "feet": 4, "addons": 3}{{extra}}}
        """;

    [Fact]
    public void ReadsTheFileTheGameWrote()
    {
        using var temp = new TempFolder();
        var character = LastCharacterFile.Read(temp.Write(LastCharacterFile.FileName, Json()), Now)!;

        Assert.Equal(("Aldo Ferro", "Zensarel", 1600, "monk"), (character.Name, character.World, character.Level, character.ClassKey));
        Assert.Equal(new CharacterOutfit(128, 1, 2, 3, 4, 3), character.Outfit);
        // The JSON carries no separate entry time, so EnteredAt takes SavedAt.
        Assert.Equal(character.SavedAt, character.EnteredAt);
        Assert.Equal("Awakening 3  ·  Prestige 0", LastCharacterFile.ProgressText(character, CultureInfo.InvariantCulture));
        // Level 1600 yields the awakening and prestige line, while the same record at level 1499
        // yields an empty text.
        Assert.Equal("", LastCharacterFile.ProgressText(character with { Level = 1499 }, CultureInfo.InvariantCulture));
    }

    [Fact]
    public void RefusesWhatIsNotTheContract()
    {
        using var temp = new TempFolder();
        // Each null is one refusal: a missing file, a file over MaxBytes, an unknown version, an
        // all-digit name and truncated JSON; an outfit type of 0 keeps the character but drops its
        // outfit.
        Assert.Null(LastCharacterFile.Read(Path.Combine(temp.Path, "missing.json"), Now));
        Assert.Null(LastCharacterFile.Read(temp.Write("big.json", Json(extra: $", \"pad\": \"{new string('x', LastCharacterFile.MaxBytes)}\"")), Now));
        Assert.Null(LastCharacterFile.Parse(Json(version: 2), Now));
        Assert.Null(LastCharacterFile.Parse(Json(name: "1337"), Now));
        Assert.Null(LastCharacterFile.Parse(Json()[..40], Now));
        Assert.Null(LastCharacterFile.Parse(Json().Replace("\"type\": 128", "\"type\": 0"), Now)!.Outfit);
    }

    [Fact]
    public void WordsTheEntryAndPicksTheNewest()
    {
        Assert.Equal("Entered just now", LastCharacterFile.EnteredText(Now.AddSeconds(-30), Now));
        // 59.9 minutes still reads 59 min, so minutes are cut down, not rounded; 47 hours reads as
        // 1 day.
        Assert.Equal("Entered 59 min ago", LastCharacterFile.EnteredText(Now.AddMinutes(-59.9), Now));
        Assert.Equal("Entered 1 day ago", LastCharacterFile.EnteredText(Now.AddHours(-47), Now));
        Assert.Equal("Entered 3 days ago", LastCharacterFile.EnteredText(Now.AddDays(-3), Now));

        var client = LastCharacterFile.Parse(Json(), Now)!;
        var remembered = client with { Name = "Other", SavedAt = client.SavedAt.AddMinutes(1) };
        // The later SavedAt wins; on a tie or a null second record the first argument is returned.
        Assert.Same(remembered, LastCharacterFile.Newest(client, remembered));
        Assert.Same(client, LastCharacterFile.Newest(client, remembered with { SavedAt = client.SavedAt }));
        Assert.Same(client, LastCharacterFile.Newest(client, null));
    }
}
