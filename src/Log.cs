using System.Globalization;
using System.IO;

namespace EvnoVo.Core;

/// <summary>O log do launcher: uma linha datada por evento, em launcher.log na pasta do perfil.</summary>
public static class Log
{
    public const string FileName = "launcher.log";

    private static readonly object Gate = new();

    /// <summary>Nunca lança: um log que falha não pode derrubar o que ele descreve.</summary>
    public static void Write(string line)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Settings.Folder);
                File.AppendAllText(Path.Combine(Settings.Folder, FileName),
                    DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture) + " " + line + Environment.NewLine);
            }
        }
        catch (Exception)
        {
        }
    }
}
