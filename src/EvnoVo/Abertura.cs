using System.Diagnostics;
using System.Globalization;
using EvnoVo.Core;

namespace EvnoVo;

/// <summary>
/// O rastro da abertura: cada marca com o tempo desde o início. Até Release(), quando --perfil já definiu a
/// pasta do log, as linhas ficam guardadas; depois, cada marca vai direto para o log.
/// </summary>
public static class Abertura
{
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    private static readonly object Gate = new();
    private static List<string>? pending = [];

    /// <summary>A primeira linha: o que abre, com a linha de comando e a versão.</summary>
    public static void Describe(string label) =>
        Mark($"{label}: {string.Join(' ', Environment.GetCommandLineArgs().Skip(1))} (versao {typeof(Abertura).Assembly.GetName().Version})");

    public static void Mark(string label)
    {
        string line = $"abertura +{Clock.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture)} ms: {label}";
        lock (Gate)
        {
            if (pending is not null)
            {
                pending.Add(line);
                return;
            }
        }
        Log.Write(line);
    }

    public static void Release()
    {
        List<string>? lines;
        lock (Gate)
        {
            lines = pending;
            pending = null;
        }
        foreach (string line in lines ?? [])
            Log.Write(line);
    }
}
