/*
 * Covers the player-facing text layer: which patch notes raise a notice, the JSON bridge to the
 * web window, friendly file names, hiding of folder paths, byte sizes, layout plans by window
 * size, screenshot argument parsing and the choice between the web and classic shells.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using EvnoVo.Core;
using Microsoft.Web.WebView2.Core;

namespace EvnoVo.Core.Tests;

public class TextsTests
{
    private static readonly PatchNote Note = new(new DateOnly(2026, 12, 10), "Zensarel: winter (2026-12-10)", [],
        [new PatchNoteSection("`Fixes`", [" ", " Boats `sail` again "])]);

    [Fact]
    public void NoticesOnlyWhatThisMachineHasNotSeen()
    {
        // With the commit already applied no notice is returned, yet the newest note date is
        // stored in NotifiedNotes, so that note never raises a notice later.
        var settings = new Settings { AppliedCommit = "aaa" };
        Assert.Null(Novidades.Verificar(settings, "aaa", [Note]));
        Assert.Equal("2026-12-10", settings.NotifiedNotes);

        // A new commit with a newer note raises a notice whose text is the first non-blank item,
        // trimmed and without backticks; a note no newer than the stored date raises none, even on
        // a new commit.
        var update = Novidades.Verificar(settings, "bbb", [Note with { Date = new DateOnly(2026, 12, 11) }]);
        Assert.Equal(new Aviso(Novidades.TituloVersao, "Boats sail again", Novidades.Botao), update);
        Assert.Null(Novidades.Verificar(settings, "bbb", [Note]));
        Assert.Null(Novidades.Verificar(new Settings(), "ccc", []));
        Assert.Equal(Novidades.TituloNotas, Novidades.Montar(false, []).Titulo);
    }

    [Fact]
    public void BridgesTheWebWindow()
    {
        var state = new WebState("1.0.0", "pronto", "Play", "", 0.5, null, "Play", "", new WebServer(true, "7 online"), null, [], null);
        var json = WebBridge.Json(state);
        Assert.Contains("\"tipo\":\"estado\"", json);
        Assert.Contains("\"progresso\":0.5", json);
        Assert.Equal("""{"tipo":"mensagem","texto":"hi"}""", WebBridge.MessageJson("hi"));

        // Command returns cmd only when the JSON is an object and cmd is a string; anything else,
        // invalid JSON included, gives null.
        Assert.Equal("jogar", WebBridge.Command("""{"cmd": "jogar"}"""));
        Assert.Null(WebBridge.Command("""{"cmd": 1}"""));
        Assert.Null(WebBridge.Command("[\"jogar\"]"));
        Assert.Null(WebBridge.Command("{not json"));

        // 25 notes are cut to 20, the date is formatted in the given culture, and section titles
        // lose their backticks.
        var note = WebBridge.Notes(Enumerable.Repeat(Note, 25).ToList(), CultureInfo.GetCultureInfo("pt-BR"));
        Assert.Equal(20, note.Count);
        Assert.Equal(("dez. 10, 2026", "Winter", "Fixes"), (note[0].Data, note[0].Titulo, note[0].Secoes[0].Titulo));
    }

    [Fact]
    public void TellsThePlayerWithoutPaths()
    {
        // The lookup ignores case and accepts backslash separators; a blank name gives an empty
        // text.
        Assert.Equal("Game program", PlayerTexts.FriendlyFile("codigo\\Zensarel.EXE"));
        Assert.Equal("Interface", PlayerTexts.FriendlyFile("modules/game/a.otui"));
        Assert.Equal("Items and creatures", PlayerTexts.FriendlyFile("data/things/1098/things.dat"));
        Assert.Equal("", PlayerTexts.FriendlyFile(" "));
        // The longer of the two roots wins and keeps the rest of its path, while an absolute path
        // under neither root, or a network path with no roots given, is replaced whole.
        Assert.Equal(@"Cannot write (game folder)\init.lua or (game folder)",
            PlayerTexts.HidePaths(@"Cannot write C:\Games\Zensarel\init.lua or D:\other\x", @"C:\Games\", @"C:\Games\Zensarel"));
        Assert.Equal("Cannot read (game folder)", PlayerTexts.HidePaths(@"Cannot read \\nas\jogos\init.lua"));
        // 1023 stays in bytes, 1536 rounds to 2 KB, megabytes show one decimal and gigabytes two.
        Assert.Equal(("1023 B", "2 KB", "1.5 MB", "1.00 GB"), (PlayerTexts.Bytes(1023), PlayerTexts.Bytes(1536),
            PlayerTexts.Bytes(1572864), PlayerTexts.Bytes(1L << 30)));
        // Two 1024-byte files give a count of 2 and 2048 bytes, worded as 2 KB.
        Assert.Equal("Downloads 2 files (2 KB)", PlayerTexts.NotInstalled(new ClientManifest("c", "base.zip",
            [new ManifestFile("a", 1024, ""), new ManifestFile("b", 1024, "")])));
    }

    [Fact]
    public void LaysOutTheWindowAndReadsTheScreenshotRequest()
    {
        Assert.Equal(new LayoutPlan(false, 1, 2, 5, 4, false, true, true, true, false), ResponsiveLayout.For(900, 700));
        Assert.Equal(new LayoutPlan(true, 3, 4, 5, 4, true, true, false, true, false), ResponsiveLayout.For(1280, 800));

        Assert.Equal(new ScreenshotRequest("Web", "out.png", 1280, 720, false), ScreenshotRequest.Parse(["--screenshot", "Web", "out.png", "1280x720"]));
        Assert.True(ScreenshotRequest.Parse(["--screenshot", "Web", "out.png", "max"])!.Maximized);
        // A fractional size, the 320x200 size or a missing size argument each make Parse return
        // null.
        Assert.Null(ScreenshotRequest.Parse(["--screenshot", "Web", "out.png", "1280.5x720"]));
        Assert.Null(ScreenshotRequest.Parse(["--screenshot", "Web", "out.png", "320x200"]));
        Assert.Null(ScreenshotRequest.Parse(["--screenshot", "Web"]));
    }

    [Fact]
    public void ChoosesTheShell()
    {
        // Probe maps a missing WebView2 runtime and COM errors to null but lets other exceptions
        // through; Choose falls back to Classic when forced or when the version is blank.
        Assert.Equal("131.0", LauncherShell.Probe(() => "131.0"));
        Assert.Null(LauncherShell.Probe(() => throw new WebView2RuntimeNotFoundException()));
        Assert.Null(LauncherShell.Probe(() => throw new COMException()));
        Assert.Throws<NullReferenceException>(() => LauncherShell.Probe(() => throw new NullReferenceException()));

        Assert.Equal(Shell.Web, LauncherShell.Choose(false, "131.0"));
        Assert.Equal(Shell.Classic, LauncherShell.Choose(true, "131.0"));
        Assert.Equal(Shell.Classic, LauncherShell.Choose(false, " "));
    }
}
