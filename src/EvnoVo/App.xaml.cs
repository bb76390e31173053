/*
 * Starts the launcher as a single instance per profile folder and either runs a headless update or
 * opens the main window. OnStartup strips the profile, confirm and ignored flags from the
 * arguments, then derives two profile keys. AcquireInstance must own a mutex named from each key
 * before anything else runs. The splash screen created in the constructor is closed when startup
 * is refused or once the window's opening has settled.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using EvnoVo.Core;

namespace EvnoVo;

public partial class App : Application
{
    private Mutex? singleInstance;
    private Mutex? legacyInstance;
    private readonly SplashScreen? splash;
    private string currentKey = "";
    private string legacyKey = "";

    public App()
    {
        Abertura.Describe("inicio");
        string[] arguments = Environment.GetCommandLineArgs();
        // The splash is skipped for headless update and screenshot runs.
        if (!arguments.Contains("--update") && !arguments.Contains("--screenshot"))
        {
            splash = new SplashScreen("Assets/abertura.png");
            splash.Show(false, false);
            Abertura.Mark("primeiro quadro");
        }
    }

    /// <summary>
    /// Upper-casing first means folder paths that differ only in case give the same key. The key is
    /// the first 16 hex characters of the SHA-256 digest, which is 8 bytes.
    /// </summary>
    private static string ProfileKey(string folder) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(folder.ToUpperInvariant()))).Substring(0, 16);

    public bool SkipSignalCleanup { get; set; }

    /// <summary>
    /// Success needs both mutexes to be newly created and therefore owned. Otherwise it releases
    /// them and retries every 100 ms until the time allowed has passed. With TimeSpan.Zero it makes
    /// exactly one attempt.
    /// </summary>
    private bool AcquireInstance(TimeSpan patience)
    {
        Stopwatch elapsed = Stopwatch.StartNew();
        while (true)
        {
            singleInstance = new Mutex(true, "Local\\EvnoVo-" + currentKey, out bool created);
            legacyInstance = new Mutex(true, "Local\\HellgraveLauncher-" + legacyKey, out bool legacyCreated);
            if (created & legacyCreated)
                return true;
            ReleaseInstance();
            if (elapsed.Elapsed >= patience)
                return false;
            Thread.Sleep(100);
        }
    }

    /// <summary>
    /// ReleaseMutex throws ApplicationException on a mutex this thread does not own, such as one
    /// that already existed. That exception is ignored so the mutex can still be disposed.
    /// </summary>
    public void ReleaseInstance()
    {
        foreach (Mutex? instance in new[] { singleInstance, legacyInstance })
        {
            try
            {
                instance?.ReleaseMutex();
            }
            catch (ApplicationException)
            {
            }
            instance?.Dispose();
        }
        singleInstance = null;
        legacyInstance = null;
    }

    public bool ReacquireInstance() => AcquireInstance(TimeSpan.FromSeconds(5));

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        string[] args = e.Args;
        // `--perfil <folder>` is honoured only as the first pair of arguments and is removed
        // before further parsing.
        if (args != null && args.Length >= 2 && args[0] == "--perfil")
        {
            Settings.Folder = Path.GetFullPath(args[1]);
            args = args[2..];
        }

        string? confirmPath = null;
        int confirmIndex = Array.IndexOf(args!, SelfUpdate.ConfirmArgument);
        if (confirmIndex >= 0 && confirmIndex + 1 < args!.Length)
        {
            confirmPath = args[confirmIndex + 1];
            // Removes the confirm argument together with its path value. For example, `a --confirm
            // p b` becomes `a b`.
            args = args.Take(confirmIndex).Concat(args.Skip(confirmIndex + 2)).ToArray();
        }
        args = args!.Where(argument => argument is not ("--classico" or "--testar-aviso")).ToArray();

        Abertura.Release();
        // This is checked before MigrateDefaultFolder runs, so the legacy mutex key can follow the
        // legacy folder when the default profile is in use.
        bool defaultFolder = string.Equals(Settings.Folder, Settings.DefaultFolder, StringComparison.OrdinalIgnoreCase);
        Settings.MigrateDefaultFolder();
        currentKey = ProfileKey(Settings.Folder);
        legacyKey = ProfileKey(defaultFolder ? Settings.LegacyFolder : Settings.Folder);

        // A run carrying a confirm path waits up to ten seconds for the mutexes. Any other run
        // gives up at once.
        if (!AcquireInstance(confirmPath == null ? TimeSpan.Zero : TimeSpan.FromSeconds(10)))
        {
            splash?.Close(TimeSpan.Zero);
            Log.Write("outra instancia do launcher ja esta aberta: " + string.Join(' ', args));
            // The message box appears only for a plain launch with no arguments. In every refused
            // case the process exits with code 2.
            if (args.Length == 0 && confirmPath == null)
                MessageBox.Show("EvnoVo is already open.", "EvnoVo", MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown(2);
            return;
        }

        if (args.Length >= 1 && args[0] == "--update")
        {
            // Without OnExplicitShutdown the app could end on its own while the update is still
            // awaited, because no window is shown.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Shutdown(await UpdateWithoutWindowAsync(args));
            return;
        }

        string? processPath = Environment.ProcessPath;
        if (processPath != null)
            SelfUpdate.CleanPrevious(processPath);

        Abertura.Mark("aplicativo pronto");
        var window = new MainWindow(args);
        Abertura.Mark("janela construida");
        window.ContentRendered += async (_, _) =>
        {
            Abertura.Mark("janela visivel");
            if (confirmPath != null)
                SelfUpdate.Confirm(confirmPath);
            await window.OpeningSettled;
            splash?.Close(TimeSpan.FromMilliseconds(200));
        };
        window.Show();
    }

    private static async Task<int> UpdateWithoutWindowAsync(string[] arguments)
    {
        Settings settings = Settings.Load();
        try
        {
            // An optional second argument that is not a flag selects the update channel.
            if (arguments.Length > 1 && !arguments[1].StartsWith("--", StringComparison.Ordinal))
                settings.Channel = GitSource.ChannelFromId(arguments[1]).Id;
            await Updater.RunAsync(settings, arguments.Contains("--verificar"), new Progress<SyncProgress>(), CancellationToken.None);
            if (arguments.Contains("--jogar"))
                Updater.LaunchClient(settings, false);
            return 0;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException
            or InvalidDataException or ArgumentException or Win32Exception or HttpRequestException or JsonException
            or KeyNotFoundException)
        {
            Log.Write("atualizacao sem janela falhou: " + error);
            return 1;
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Disposes the mutexes without releasing them first, unlike ReleaseInstance.
        singleInstance?.Dispose();
        legacyInstance?.Dispose();
        base.OnExit(e);
    }
}
