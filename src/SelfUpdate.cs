using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace EvnoVo.Core;

/// <summary>
/// A entrada do launcher no manifesto: versão, caminho, tamanho e sha256 do .exe.
/// </summary>
public sealed record LauncherEntry(string Version, string Path, long Size, string Sha256);

/// <summary>
/// Atualização do próprio launcher: baixa o .exe novo ao lado do atual, troca,
/// e volta ao anterior se o novo não confirmar a abertura.
/// </summary>
public static partial class SelfUpdate
{
    public const string ConfirmArgument = "--confirmar";
    public const string PreviousSuffix = ".anterior";
    public const string StagingSuffix = ".novo";
    public const long MaxBytes = 600L * 1024 * 1024;

    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(45);

    public static string SignalPath => Path.Combine(Settings.Folder, "atualizado.sinal");

    /// <summary>
    /// Só atualiza para uma versão maior que a atual e que o jogador não recusou.
    /// </summary>
    public static bool Needed(LauncherEntry? entry, Version current, string? rejectedVersion) =>
        entry != null
        && Version.TryParse(entry.Version, out var remote)
        && new Version(current.Major, current.Minor, Math.Max(0, current.Build)) is var equivalent
        && remote > equivalent
        && !string.Equals(entry.Version, rejectedVersion, StringComparison.Ordinal);

    /// <summary>O caminho da entrada, na mesma raiz do manifesto.</summary>
    public static Uri DownloadUrl(LauncherEntry entry, Uri manifestUrl) =>
        new(new Uri(manifestUrl.GetLeftPart(UriPartial.Authority)), "/" + entry.Path);

    public static string StagingPath(string currentExe) => currentExe + StagingSuffix;

    /// <summary>Baixa o .exe novo ao lado do atual, com o mesmo PlayerSync do jogo.</summary>
    public static async Task<string> DownloadAsync(LauncherEntry entry, Uri manifestUrl, string currentExe, Action<long> received, CancellationToken cancellation)
    {
        var staging = StagingPath(currentExe);
        await PlayerSync.DownloadAsync(DownloadUrl(entry, manifestUrl), new ManifestFile(entry.Path, entry.Size, entry.Sha256), staging, received, cancellation);
        return staging;
    }

    /// <summary>
    /// O .exe só fica trocado depois que o novo confirma a abertura pelo sinal.
    /// Se ele não confirma no prazo, é encerrado e o anterior volta a ocupar o
    /// caminho, com a instância única retomada.
    /// </summary>
    public static async Task<SwapOutcome> SwapAsync(
        string currentExe,
        string stagedExe,
        IReadOnlyList<string> arguments,
        Func<string, IReadOnlyList<string>, Process?> start,
        TimeSpan timeout,
        Action releaseInstance,
        Action acquireInstance)
    {
        var previous = currentExe + PreviousSuffix;
        // A leftover previous copy from an earlier swap would make the next move fail.
        DeleteQuietly(previous);
        File.Move(currentExe, previous);
        try
        {
            File.Move(stagedExe, currentExe);
        }
        catch
        {
            // If the staged file cannot take the place, the old exe is put back before rethrowing,
            // so the path is never left empty.
            File.Move(previous, currentExe);
            throw;
        }
        // A stale signal from an earlier run would count as a confirmation, so it is removed
        // before the new exe starts.
        DeleteQuietly(SignalPath);
        // The single-instance lock is released so the new process can take it; every rollback path
        // acquires it again.
        releaseInstance();

        Process? process = null;
        try
        {
            process = start(currentExe, [.. arguments, ConfirmArgument, SignalPath]);
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed < timeout)
            {
                if (File.Exists(SignalPath))
                {
                    Log.Write("launcher novo abriu: ficou nele");
                    return SwapOutcome.Updated;
                }
                // A new process that exited without writing the signal ends the wait early, with
                // no need to run out the timeout.
                if (process is null || process.HasExited) break;
                await Task.Delay(100);
            }
            // O novo pode ter confirmado sobrando quase nada do prazo
            if (File.Exists(SignalPath)) return SwapOutcome.Updated;
        }
        catch (Exception error) when (error is Win32Exception or InvalidOperationException or IOException)
        {
            Log.Write("launcher novo nao abriu: " + error.Message);
        }

        Log.Write("launcher novo nao confirmou a abertura: voltando ao anterior");
        try
        {
            // The new process must be stopped before the restore, or its exe could still be
            // locked.
            await StopAsync(process);
        }
        finally
        {
            // Runs in finally so the old exe returns and the instance is reacquired even if
            // stopping throws.
            await RestoreAsync(currentExe, previous);
            acquireInstance();
        }
        return SwapOutcome.RolledBack;
    }

    /// <summary>
    /// Encerra o novo com espera limitada, para nunca travar a volta do .exe de antes.
    /// </summary>
    private static async Task StopAsync(Process? process)
    {
        if (process is null) return;
        try
        {
            if (!process.HasExited) process.Kill(entireProcessTree: true);
            // The ten second cap keeps a hung exit from blocking the rollback.
            await process.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token);
        }
        catch (Exception error) when (error is InvalidOperationException or Win32Exception or OperationCanceledException)
        {
            Log.Write("nao deu para encerrar o launcher novo: " + error.Message);
        }
        finally
        {
            process.Dispose();
        }
    }

    /// <summary>O .exe pode estar preso por um instante: volta com algumas tentativas.</summary>
    private static async Task RestoreAsync(string currentExe, string previous)
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                // Gives up after 21 tries, about five seconds; the last failure is thrown to the
                // caller.
                File.Move(previous, currentExe, overwrite: true);
                return;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException && attempt < 20)
            {
                await Task.Delay(250);
            }
        }
    }

    /// <summary>
    /// O .exe do processo que acabou de se substituir fica preso por um instante
    /// depois do exit: a limpeza precisa esperá-lo livrar para apagar em silêncio
    /// e nunca deixa cópias grandes morando na instalação do jogador.
    /// </summary>
    public static void CleanPrevious(string currentExe)
    {
        _ = Task.Run(async () =>
        {
            var previous = currentExe + PreviousSuffix;
            // Tries for about twenty seconds, because the old exe stays locked for a moment after
            // its process exits.
            for (var attempt = 0; attempt < 40 && File.Exists(previous); attempt++)
            {
                if (DeleteQuietly(previous)) return;
                await Task.Delay(500);
            }
        });
    }

    /// <summary>O novo chama isto na primeira abertura: o anterior usa o sinal para distinguir saída assinada de falha.</summary>
    public static void Confirm(string signalPath)
    {
        try
        {
            // Creates the settings folder in case it does not exist yet on a first run.
            Directory.CreateDirectory(Path.GetDirectoryName(signalPath)!);
            // Only the file's existence is checked by the waiting side; the process id is just its
            // content.
            File.WriteAllText(signalPath, Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Log.Write("nao deu para confirmar a abertura: " + error.Message);
        }
    }

    /// <summary>
    /// Aquece o caminho de encerrar processo: abre e encerra o whoami.exe do
    /// sistema antes de a troca precisar disso.
    /// </summary>
    public static async Task WarmUpStopPathAsync()
    {
        var whoami = Path.Combine(Environment.SystemDirectory, "whoami.exe");
        if (!File.Exists(whoami)) return;
        try
        {
            using var process = Process.Start(new ProcessStartInfo(whoami)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
            });
            if (process is null) return;
            if (!process.HasExited) process.Kill(entireProcessTree: true);
            await process.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromSeconds(5)).Token);
        }
        catch (Exception error) when (error is InvalidOperationException or Win32Exception or OperationCanceledException)
        {
            Log.Write("aquecimento da troca falhou: " + error.Message);
        }
    }

    private static bool DeleteQuietly(string path)
    {
        try { File.Delete(path); return true; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return false; }
    }

    [GeneratedRegex(@"^\d{1,4}\.\d{1,4}\.\d{1,4}$")]
    private static partial Regex VersionText();

    [GeneratedRegex(@"^[0-9a-f]{64}$")]
    private static partial Regex Sha256Text();
}
