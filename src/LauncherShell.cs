using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.Core;

namespace EvnoVo.Core;

/// <summary>
/// Decide qual concha abre: a janela nova quando há runtime e nada força a janela de sempre; senão, a de sempre.
/// </summary>
public static class LauncherShell
{
    /// <summary>Versão do Evergreen instalado, ou nula: sem runtime não há janela nenhuma e a clássica segue.</summary>
    public static string? Probe(Func<string?> runtimeVersion)
    {
        // Only these failures mean "no runtime". Any other exception reaches the caller.
        try
        {
            return runtimeVersion();
        }
        catch (Exception error) when (error is WebView2RuntimeNotFoundException or COMException or ArgumentException
            or InvalidOperationException or IOException or DllNotFoundException or BadImageFormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// A blank or whitespace-only version counts as no runtime.
    /// </summary>
    public static Shell Choose(bool forceClassic, string? runtimeVersion) =>
        !forceClassic && !string.IsNullOrWhiteSpace(runtimeVersion) ? Shell.Web : Shell.Classic;
}
