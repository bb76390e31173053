using System.IO;
using System.Text.Json;

namespace EvnoVo.Core;

/// <summary>
/// As escolhas e as marcas do launcher, em settings.json na pasta do perfil.
/// </summary>
public sealed class Settings
{
    public const string FileName = "settings.json";

    /// <summary>A pasta de sempre, em LocalApplicationData.</summary>
    public static string DefaultFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Brand.LauncherName);

    /// <summary>A pasta do launcher antigo, com o nome do seu mutex.</summary>
    public static string LegacyFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HellgraveLauncher");

    /// <summary>A pasta do perfil; --perfil a troca antes de qualquer leitura.</summary>
    public static string Folder { get; set; } = DefaultFolder;

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public string Channel { get; set; } = GitSource.Channels[0].Id;

    /// <summary>The launcher's server folder; each channel's manifest sits under it.</summary>
    public string Server { get; set; } = "https://zensarel.com/launcher/";

    /// <summary>The game server as init.lua's Servers entries take it: host:port:version.</summary>
    public string Address { get; set; } = "zensarel.com:7171:1098";

    public string ClientFolder { get; set; } = Path.Combine(Folder, Brand.Name);

    public string? AppliedCommit { get; set; }

    public string? NotifiedVersion { get; set; }

    public string? NotifiedNotes { get; set; }

    public string? RejectedVersion { get; set; }

    public LastUpdate? LastUpdate { get; set; }

    public LastCharacter? LastCharacter { get; set; }

    /// <summary>Sem arquivo, ou com um ilegível, valem os padrões.</summary>
    public static Settings Load()
    {
        var path = Path.Combine(Folder, FileName);
        try
        {
            return JsonSerializer.Deserialize<Settings>(File.ReadAllText(path), Options) ?? new Settings();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            Log.Write("configuracao padrao: " + error.Message);
            return new Settings();
        }
    }

    public void Save()
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(Path.Combine(Folder, FileName), JsonSerializer.Serialize(this, Options));
    }

    /// <summary>
    /// Na primeira abertura da pasta de sempre, traz os arquivos do launcher antigo; a pasta antiga fica como
    /// estava.
    /// </summary>
    public static void MigrateDefaultFolder()
    {
        var legacy = LegacyFolder;
        if (!string.Equals(Folder, DefaultFolder, StringComparison.OrdinalIgnoreCase)
            || Directory.Exists(Folder) || !Directory.Exists(legacy))
            return;
        foreach (var file in Directory.EnumerateFiles(legacy, "*", SearchOption.AllDirectories))
        {
            var destination = Path.Combine(Folder, Path.GetRelativePath(legacy, file));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(file, destination);
        }
        Log.Write("pasta do launcher antigo copiada de " + legacy);
    }
}
