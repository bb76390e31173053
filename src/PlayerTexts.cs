using System.Globalization;
using System.Text.RegularExpressions;

namespace EvnoVo.Core;

/// <summary>
/// O que o jogador lê nas telas do launcher, sem caminho da máquina.
/// </summary>
public static partial class PlayerTexts
{
    public const string FolderPlaceholder = "(game folder)";

    /// <summary>Quantos arquivos e quantos bytes o cliente inteiro baixa.</summary>
    public static string NotInstalled(ClientManifest manifest)
    {
        // An empty manifest gives "Downloads 0 files (0 B)".
        var bytes = manifest.Files.Sum(file => file.Size);
        return $"Downloads {manifest.Files.Count} files ({Bytes(bytes)})";
    }

    /// <summary>
    /// Um arquivo do manifesto virando um assunto que o jogador conhece.
    /// </summary>
    public static string FriendlyFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "";
        // Backslashes become forward slashes and case is lowered, so Windows and manifest
        // spellings compare the same under ordinal checks.
        var normalized = path.Replace('\\', '/').ToLowerInvariant();
        // The order of the checks decides overlaps: an .exe under a "codigo" folder still counts
        // as the game program.
        if (normalized.EndsWith(".exe", StringComparison.Ordinal) ||
            normalized.EndsWith(".dll", StringComparison.Ordinal)) return "Game program";
        if (normalized.Contains("codigo", StringComparison.Ordinal) ||
            normalized.EndsWith(".lua", StringComparison.Ordinal) ||
            normalized.EndsWith(".otui", StringComparison.Ordinal)) return "Interface";
        if (normalized.Contains("midia", StringComparison.Ordinal)) return "Sounds and images";
        return normalized.StartsWith("data/things/", StringComparison.Ordinal)
            ? "Items and creatures"
            : "Game files";
    }

    /// <summary>
    /// As pastas conhecidas (as mais longas primeiro) e qualquer caminho absoluto
    /// que tenha sobrado saem trocados pelo marcador antes de chegar numa caixa de texto.
    /// </summary>
    public static string HidePaths(string text, params string[] knownFolders)
    {
        // Longest folders go first so a folder that contains a shorter one is replaced whole and
        // not left with a tail; trailing slashes are trimmed so both spellings match.
        foreach (var folder in knownFolders.Where(folder => !string.IsNullOrWhiteSpace(folder)).Select(folder => folder.TrimEnd('\\', '/')).Where(folder => folder.Length > 0).OrderByDescending(folder => folder.Length))
        {
            text = text.Replace(folder, FolderPlaceholder, StringComparison.OrdinalIgnoreCase);
        }
        // Runs after the known folders, so only absolute paths those did not cover become the
        // placeholder.
        return AbsolutePath().Replace(text, FolderPlaceholder);
    }

    /// <summary>Caminho de disco ou de rede, com barra ou barra invertida.</summary>
    [GeneratedRegex(@"(?:[A-Za-z]:[\\/]|\\\\)[^\s""'<>|?*]*")]
    private static partial Regex AbsolutePath();

    /// <summary>
    /// Scales by powers of 1024 with fixed decimals: 1536 gives "2 KB", 1572864 gives "1.5 MB", and
    /// 1023 stays "1023 B".
    /// </summary>
    public static string Bytes(long bytes) => bytes switch
    {
        >= 1024L * 1024 * 1024 => (bytes / (1024.0 * 1024 * 1024)).ToString("0.00", English) + " GB",
        >= 1024L * 1024 => (bytes / (1024.0 * 1024)).ToString("0.0", English) + " MB",
        >= 1024 => (bytes / 1024.0).ToString("0", English) + " KB",
        _ => bytes + " B",
    };

    /// <summary>
    /// English (en-US), so sizes use a dot as the decimal separator.
    /// </summary>
    private static readonly CultureInfo English = CultureInfo.GetCultureInfo("en-US");
}
