/*
 * Runs the launcher window: it picks a web or classic shell, loads manifest, notes, server status
 * and last character during opening, then lets the player play, enter or verify. Every change of
 * state goes through Paint, which builds one WebState from the fields and both posts it to the web
 * page and writes it into the classic controls. Commands share the busy flag, so only one runs at
 * a time and self-update blocks them too. OpeningSettled lets callers wait for the opening, and a
 * screenshot request captures the settled window and ends the program.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EvnoVo.Core;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace EvnoVo;

/// <summary>
/// A janela do launcher: a abertura (manifesto, notas, servidor, personagem, aviso, autoatualização), um
/// WebState pintado pela concha escolhida, e os comandos jogar, entrar e verificar.
/// </summary>
public partial class MainWindow : Window
{
    private readonly string[] commandLine = Environment.GetCommandLineArgs();
    /// <summary>
    /// Set only when the arguments carry a screenshot request; it can force the shell, the window
    /// size and a capture at the end of opening.
    /// </summary>
    private readonly ScreenshotRequest? screenshot;
    private readonly Shell shell;
    private readonly Settings settings = Settings.Load();
    /// <summary>
    /// Completed in OpenAsync's finally block, so it settles even when the opening throws.
    /// </summary>
    private readonly TaskCompletionSource opening = new();
    private ClientManifest? manifest;
    private IReadOnlyList<PatchNote> notes = [];
    private StatusResult? status;
    private LastCharacter? character;
    private Aviso? aviso;
    private SyncProgress? progress;
    private bool busy;
    private WebView2? web;
    /// <summary>
    /// Completed on the first NavigationCompleted; the web capture waits on it so the page is
    /// painted before the picture is taken.
    /// </summary>
    private readonly TaskCompletionSource pageReady = new();

    /// <summary>The page in Assets/ is served under this name, never from the network.</summary>
    private const string PageHost = "evnovo.local";

    public MainWindow(string[] args)
    {
        InitializeComponent();
        screenshot = ScreenshotRequest.Parse(args);
        // A screenshot's Page wins only when it parses, case-insensitively, to a defined Shell
        // value; otherwise --classico and the WebView2 runtime probe decide.
        shell = screenshot is not null && Enum.TryParse(screenshot.Page, true, out Shell page) && Enum.IsDefined(page)
            ? page
            : LauncherShell.Choose(commandLine.Contains("--classico"),
                LauncherShell.Probe(() => CoreWebView2Environment.GetAvailableBrowserVersionString()));
        if (shell == Shell.Web)
        {
            // The classic panel stays in the tree, only collapsed, so StartWebAsync can bring it
            // back if the runtime fails to start.
            web = new WebView2 { DefaultBackgroundColor = System.Drawing.Color.FromArgb(0x10, 0x12, 0x18) };
            Root.Children.Add(web);
            Classic.Visibility = Visibility.Collapsed;
        }
        // Maximized takes precedence; an explicit size applies only when both width and height
        // were given.
        if (screenshot is { Maximized: true })
            WindowState = WindowState.Maximized;
        else if (screenshot is { Width: { } width, Height: { } height })
            (Width, Height) = (width, height);
        SizeChanged += (_, e) => ApplyLayout(ResponsiveLayout.For(e.NewSize.Width, e.NewSize.Height));
        // Opening waits for Loaded so the controls exist and Paint can write into them.
        Loaded += async (_, _) => await OpenAsync();
    }

    /// <summary>Completes once the opening is done, whatever failed in it.</summary>
    public Task OpeningSettled => opening.Task;

    private async Task OpenAsync()
    {
        try
        {
            // The web view must exist before the first Paint, otherwise the state posted to the
            // page would go nowhere.
            if (web is not null)
                await StartWebAsync(web);
            Paint();
            // The three network loads start together and are only awaited after the local
            // character files are read, so the slow parts overlap.
            var manifestLoad = Quietly("manifesto", () => PlayerSync.FetchManifestAsync(GitSource.ManifestUrl(settings), CancellationToken.None));
            var notesLoad = Quietly("notas", () => PatchNotes.FetchAsync(PatchNotes.ApiUrl(GitSource.ManifestUrl(settings).ToString()), CancellationToken.None));
            var statusLoad = Quietly("servidor", QueryStatusAsync);
            LastCharacter? fromClient = null;
            // Each client folder may hold a character file; Newest keeps whichever of the two
            // candidates it judges newer, folder by folder.
            foreach (string folder in LastCharacterFile.ClientWriteDirectories())
                fromClient = LastCharacterFile.Newest(fromClient, LastCharacterFile.Read(Path.Combine(folder, LastCharacterFile.FileName), DateTimeOffset.Now));
            // The chosen character is also written back into settings, so it survives a later
            // opening even if the client files are gone.
            character = settings.LastCharacter = LastCharacterFile.Newest(fromClient, settings.LastCharacter);
            manifest = await manifestLoad;
            notes = await notesLoad ?? [];
            // A failed query leaves status non-null, so the page shows Offline instead of
            // "Checking the server…" forever.
            status = await statusLoad ?? new StatusResult(false, null, null, "status unavailable");
            // --testar-aviso forces the notice from the fetched notes; otherwise Verificar decides
            // from settings and the manifest commit, which may be null when the manifest failed.
            aviso = commandLine.Contains("--testar-aviso") ? Novidades.Montar(true, notes) : Novidades.Verificar(settings, manifest?.Commit, notes);
            settings.Save();
            Paint();
            // Self-update runs last, after the window shows real data, and can end the process by
            // shutting the application down.
            await SelfUpdateAsync();
        }
        catch (Exception error)
        {
            Log.Write("abertura da janela falhou: " + error);
        }
        finally
        {
            opening.TrySetResult();
        }
        // Painted again outside the try so the final busy and progress values, cleared by
        // SelfUpdateAsync, reach both shells even after a failure.
        Paint();
        if (screenshot is not null)
            await CaptureAsync(screenshot.Output);
    }

    /// <summary>
    /// The web shell: WebView2 showing Assets/launcher.html, its commands read with WebBridge.Command. A
    /// runtime that does not start leaves the classic shell in its place.
    /// </summary>
    private async Task StartWebAsync(WebView2 view)
    {
        try
        {
            // The runtime keeps its user data under the profile folder, so a --perfil switch also
            // separates browser data.
            var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Settings.Folder, "WebView2"));
            await view.EnsureCoreWebView2Async(environment);
            // Unknown commands become a completed task; the returned task is discarded, and
            // RunAsync already catches and reports its failures.
            view.CoreWebView2.WebMessageReceived += (_, e) => _ = WebBridge.Command(e.WebMessageAsJson) switch
            {
                "jogar" => PlayAsync(),
                "entrar" => EnterAsync(),
                "verificar" => VerifyAsync(),
                _ => Task.CompletedTask,
            };
            view.CoreWebView2.NavigationCompleted += (_, _) =>
            {
                Paint();
                pageReady.TrySetResult();
            };
            // The Assets folder is served under the virtual host; Deny is the access kind given
            // for the folder's resources toward other origins.
            view.CoreWebView2.SetVirtualHostNameToFolderMapping(PageHost, Path.Combine(AppContext.BaseDirectory, "Assets"),
                CoreWebView2HostResourceAccessKind.Deny);
            view.CoreWebView2.Navigate($"https://{PageHost}/launcher.html");
        }
        catch (Exception error)
        {
            Log.Write("janela web indisponivel, abrindo a classica: " + error.Message);
            // Removing the view and nulling the field makes every later web?.CoreWebView2 call a
            // no-op, so only the classic shell is painted.
            Root.Children.Remove(view);
            web = null;
            Classic.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Turns any failure of an optional load into null plus a log line; the class constraint is
    /// what makes null a valid result.
    /// </summary>
    private static async Task<T?> Quietly<T>(string what, Func<Task<T>> load) where T : class
    {
        try
        {
            return await load();
        }
        catch (Exception error)
        {
            Log.Write(what + " indisponivel: " + error.Message);
            return null;
        }
    }

    /// <summary>Address is host:port:version; the status query takes its host and port.</summary>
    private async Task<StatusResult> QueryStatusAsync()
    {
        string[] parts = settings.Address.Split(':');
        // For "host:7171:1098" the split gives three parts and port 7171; fewer than two parts or
        // a non-numeric port gives an offline result without any network call.
        if (parts.Length < 2 || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int port))
            return new StatusResult(false, null, null, "no server address");
        return await ServerStatus.QueryAsync(parts[0], port, TimeSpan.FromSeconds(5), CancellationToken.None);
    }

    private async Task SelfUpdateAsync()
    {
        string? current = Environment.ProcessPath;
        LauncherEntry? entry = manifest?.Launcher;
        // No update without a known executable path and a launcher entry in the manifest, and only
        // when Needed accepts the entry against this build and the rejected version.
        if (current is null || entry is null
            || !SelfUpdate.Needed(entry, typeof(MainWindow).Assembly.GetName().Version!, settings.RejectedVersion))
            return;
        try
        {
            Uri manifestUrl = GitSource.ManifestUrl(settings);
            await SelfUpdate.WarmUpStopPathAsync();
            // Setting busy makes RunAsync ignore play, enter and verify while the new launcher
            // downloads.
            busy = true;
            string staged = await SelfUpdate.DownloadAsync(entry, manifestUrl, current,
                received => Dispatcher.Invoke(() => Show(new SyncProgress(0, 1, received, entry.Size, entry.Path))), CancellationToken.None);
            var app = (App)Application.Current;
            // The new process is started with --perfil and the current folder so it reads the same
            // settings; the single-instance lock is released for it and can be taken back by the
            // reacquire callback.
            SwapOutcome outcome = await SelfUpdate.SwapAsync(current, staged, ["--perfil", Settings.Folder],
                (path, arguments) => Process.Start(path, arguments), SelfUpdate.DefaultTimeout,
                app.ReleaseInstance, () => app.ReacquireInstance());
            if (outcome == SwapOutcome.Updated)
            {
                Application.Current.Shutdown();
                return;
            }
            // Any outcome other than Updated records the version as rejected, and Needed receives
            // that value at the next opening.
            settings.RejectedVersion = entry.Version;
            settings.Save();
        }
        catch (Exception error)
        {
            Log.Write("atualizacao do launcher falhou: " + error.Message);
        }
        finally
        {
            busy = false;
            progress = null;
        }
    }

    private bool Installed => ClientSync.FindClientExecutable(settings.ClientFolder) is not null;

    /// <summary>
    /// A missing manifest counts as not behind, so an offline launcher still offers Play rather
    /// than Update.
    /// </summary>
    private bool Behind => manifest is not null && manifest.Commit != settings.AppliedCommit;

    /// <summary>Play: updates first when the client is missing or behind the manifest, then starts it.</summary>
    private Task PlayAsync() => RunAsync(async () =>
    {
        // When the client is missing or behind, Play first runs a normal update, without the
        // sha256 pass, then launches.
        if (!Installed || Behind)
            await UpdateAsync(false);
        Updater.LaunchClient(settings, false).Dispose();
        Say("The game is starting.");
    });

    /// <summary>
    /// The true flag asks LaunchClient for the entering launch, while PlayAsync passes false; no
    /// update runs first.
    /// </summary>
    private Task EnterAsync() => RunAsync(() =>
    {
        Updater.LaunchClient(settings, true).Dispose();
        Say($"Entering as {character?.Name}.");
        return Task.CompletedTask;
    });

    private Task VerifyAsync() => RunAsync(async () =>
    {
        // Verify forces the sha256 comparison, so files of the right size but wrong content are
        // fetched again.
        await UpdateAsync(true);
        Say("All game files are in place.");
    });

    /// <summary>The update runs off the window's thread; its progress comes back to it.</summary>
    private Task UpdateAsync(bool verify)
    {
        // Progress is created on the window thread, so its reports run Show there even though the
        // update itself runs on the thread pool.
        var report = new Progress<SyncProgress>(Show);
        return Task.Run(() => Updater.RunAsync(settings, verify, report, CancellationToken.None));
    }

    private async Task RunAsync(Func<Task> command)
    {
        // A second command while one runs is dropped, not queued.
        if (busy)
            return;
        busy = true;
        // Clears the previous command's message before the new one runs.
        Say("");
        Paint();
        try
        {
            await command();
        }
        catch (Exception error)
        {
            Log.Write("comando falhou: " + error);
            // The raw error goes to the log; the player sees the message with the client and
            // profile folders hidden.
            Say(PlayerTexts.HidePaths(error.Message, settings.ClientFolder, Settings.Folder));
        }
        finally
        {
            busy = false;
            progress = null;
            Paint();
        }
    }

    private void Show(SyncProgress value)
    {
        progress = value;
        // Progress reports repaint only the light part, leaving cards, grids and news untouched.
        Paint(lists: false);
    }

    private void OnPlay(object sender, RoutedEventArgs e) => _ = PlayAsync();

    private void OnEnter(object sender, RoutedEventArgs e) => _ = EnterAsync();

    private void OnVerify(object sender, RoutedEventArgs e) => _ = VerifyAsync();

    /// <summary>The one state both shells paint.</summary>
    private WebState State()
    {
        bool installed = Installed;
        // The order matters: busy outranks not installed, which outranks behind; only when none
        // holds is the state "pronto".
        string estado = busy ? "ocupado" : !installed ? "instalar" : Behind ? "atualizar" : "pronto";
        string titulo = estado switch
        {
            "ocupado" => progress is null ? "Working…" : "Updating the game",
            "instalar" => "Install " + Brand.Name,
            "atualizar" => "Update available",
            _ => "Ready to play",
        };
        // While a download reports, the detail line shows file and bytes; otherwise, only when the
        // client is missing and the manifest is known, the install text.
        string detalhe = progress is { } step
            ? $"{PlayerTexts.FriendlyFile(step.Current)} · {PlayerTexts.Bytes(step.BytesDone)} of {PlayerTexts.Bytes(step.BytesTotal)}"
            : !installed && manifest is not null ? PlayerTexts.NotInstalled(manifest) : "";
        // For 50 of 200 bytes this gives 0.25; a total of zero gives null, which Paint shows as an
        // indeterminate bar while busy.
        double? progresso = progress is { BytesTotal: > 0 } done ? (double)done.BytesDone / done.BytesTotal : null;
        return new WebState(
            typeof(MainWindow).Assembly.GetName().Version!.ToString(3), estado, titulo, detalhe, progresso,
            [.. StatusMeta(), .. RatesMeta(), .. UpdateMeta()],
            installed ? (Behind ? Novidades.Botao : "Play") : "Install", "Verify files",
            status is null ? new WebServer(null, "Checking the server…")
                : status.Online ? new WebServer(true, $"Online · {status.PingMs} ms")
                : new WebServer(false, "Offline"),
            character is null ? null : new WebCharacter(
                LastCharacterFile.EnteredText(character.EnteredAt, DateTimeOffset.Now), character.Name,
                string.Join("  ·  ", new[] { $"Level {character.Level.ToString("N0", CultureInfo.CurrentCulture)}", character.Vocation, character.World,
                    LastCharacterFile.ProgressText(character, CultureInfo.CurrentCulture) }.Where(part => !string.IsNullOrEmpty(part)))),
            WebBridge.Notes(notes, CultureInfo.CurrentCulture), aviso);
    }

    /// <summary>
    /// Each pair is label then value, the shape Fill and the web page both read; no server info
    /// means no rows.
    /// </summary>
    private string[][] StatusMeta() => status?.Info is not { } info ? [] :
    [
        ["Players", $"{info.PlayersOnline} / {info.PlayersMax} (peak {info.PlayersPeak})"],
        ["Uptime", TimeSpan.FromSeconds(info.UptimeSeconds).ToString(@"d\d\ hh\h", CultureInfo.InvariantCulture)],
        ["World", $"{info.MapName} {info.MapWidth}×{info.MapHeight}"],
        ["Creatures", $"{info.Monsters} monsters · {info.Npcs} NPCs"],
    ];

    private string[][] RatesMeta() => status?.Info?.Rates is not { } rates ? [] :
    [
        ["Experience", rates.Experience], ["Skill", rates.Skill], ["Loot", rates.Loot], ["Magic", rates.Magic], ["Spawn", rates.Spawn],
    ];

    private string[][] UpdateMeta() => settings.LastUpdate is not { } last ? [] :
    [
        ["Channel", GitSource.Channels.FirstOrDefault(channel => channel.Id == last.Channel)?.Label ?? last.Channel], ["Files", last.Files.ToString(CultureInfo.CurrentCulture)],
        ["Downloaded", PlayerTexts.Bytes(last.Bytes)], ["Finished", last.FinishedAt.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)],
    ];

    private void Say(string text)
    {
        MessageText.Text = text;
        // The message goes to both shells; with no web view the post is skipped.
        web?.CoreWebView2?.PostWebMessageAsJson(WebBridge.MessageJson(text));
    }

    /// <summary>Paints the state; progress reports leave the lists, emblem and news as they are.</summary>
    private void Paint(bool lists = true)
    {
        WebState state = State();
        web?.CoreWebView2?.PostWebMessageAsJson(WebBridge.Json(state));
        VersionText.Text = $"{Brand.LauncherName} {state.Versao}";
        TitleText.Text = state.Titulo;
        DetailText.Text = state.Detalhe;
        ProgressBar.Value = state.Progresso ?? 0;
        // The bar spins only while busy with no measurable fraction, such as before the first byte
        // or during non-download work.
        ProgressBar.IsIndeterminate = state.Estado == "ocupado" && state.Progresso is null;
        PlayButton.Content = state.Botao;
        VerifyButton.Content = state.SubBotao;
        PlayButton.IsEnabled = VerifyButton.IsEnabled = EnterButton.IsEnabled = !busy;
        // Enter is offered only when a character is known and the client executable is present.
        EnterButton.Visibility = state.Personagem is not null && Installed ? Visibility.Visible : Visibility.Collapsed;
        EnterButton.Content = $"Enter as {state.Personagem?.Nome}";
        ServerText.Text = state.Servidor?.Texto;
        // Only a confirmed online server is green; the checking state with a null Online shows red
        // like Offline.
        ServerText.Foreground = state.Servidor?.Online == true ? Brushes.LightGreen : Brushes.IndianRed;
        MotdText.Text = status?.Info?.Motd;

        if (!lists)
            return;
        // Everything below rebuilds from scratch on each full paint, which is why progress reports
        // skip it.
        CharacterCard.Visibility = state.Personagem is null ? Visibility.Collapsed : Visibility.Visible;
        CharacterKicker.Text = state.Personagem?.Kicker;
        CharacterName.Text = state.Personagem?.Nome;
        CharacterDetail.Text = state.Personagem?.Detalhe;
        string? emblem = LastCharacterFile.EmblemPath(settings.ClientFolder, character?.ClassKey);
        // The emblem path is loaded only if the file exists; otherwise the image is cleared.
        Emblem.Source = emblem is not null && File.Exists(emblem) ? new BitmapImage(new Uri(emblem)) : null;

        AvisoBar.Visibility = state.Aviso is null ? Visibility.Collapsed : Visibility.Visible;
        AvisoTitle.Text = state.Aviso?.Titulo;
        AvisoLine.Text = state.Aviso?.Linha;
        AvisoButton.Content = state.Aviso?.Botao;

        Fill(StatusGrid, StatusMeta());
        Fill(RatesGrid, RatesMeta());
        Fill(UpdateGrid, UpdateMeta());
        NewsGrid.Children.Clear();
        // Each note becomes a card: date and age, title, then every section's title with its items
        // as bullets.
        foreach (WebNote note in state.Noticias)
        {
            var card = new StackPanel { Margin = new Thickness(0, 0, 12, 12) };
            card.Children.Add(new TextBlock { Text = $"{note.Data} · {note.Quando}", Style = (Style)FindResource("Label") });
            card.Children.Add(new TextBlock { Text = note.Titulo, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            foreach (WebSection section in note.Secoes)
            {
                card.Children.Add(new TextBlock { Text = section.Titulo, Margin = new Thickness(0, 4, 0, 0), Style = (Style)FindResource("Label") });
                foreach (string item in section.Itens)
                    card.Children.Add(new TextBlock { Text = "• " + item, TextWrapping = TextWrapping.Wrap });
            }
            NewsGrid.Children.Add(card);
        }
    }

    /// <summary>
    /// Replaces the panel's children with one cell per pair: pair[0] as a label and pair[1] as the
    /// bold value.
    /// </summary>
    private void Fill(Panel grid, string[][] pairs)
    {
        grid.Children.Clear();
        foreach (string[] pair in pairs)
        {
            var cell = new StackPanel { Margin = new Thickness(0, 0, 12, 6) };
            cell.Children.Add(new TextBlock { Text = pair[0], Style = (Style)FindResource("Label") });
            cell.Children.Add(new TextBlock { Text = pair[1], FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            grid.Children.Add(cell);
        }
    }

    /// <summary>The breakpoints of ResponsiveLayout, applied to the classic shell's blocks.</summary>
    private void ApplyLayout(LayoutPlan plan)
    {
        // In two columns the news sits beside the main block in row 0, one card per row; otherwise
        // its column collapses and the news drops to row 1 with the plan's column count.
        NewsColumn.Width = plan.TwoColumns ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        Grid.SetColumn(NewsPanel, plan.TwoColumns ? 1 : 0);
        Grid.SetRow(NewsPanel, plan.TwoColumns ? 0 : 1);
        NewsGrid.Columns = plan.TwoColumns ? 1 : plan.NewsColumns;
        StatusGrid.Columns = plan.StatusColumns;
        RatesGrid.Columns = plan.RateColumns;
        UpdateGrid.Columns = plan.UpdateColumns;
        DockPanel.SetDock(RealmPanel, plan.DockRealm ? Dock.Right : Dock.Bottom);
        DockPanel.SetDock(ProgressPanel, plan.DockProgress ? Dock.Bottom : Dock.Top);
        TitleText.FontSize = plan.CompactHero ? 22 : 34;
        HeroMark.Visibility = plan.HeroMark ? Visibility.Visible : Visibility.Collapsed;
        CharacterLayout.Orientation = plan.StackedCard ? Orientation.Vertical : Orientation.Horizontal;
    }

    /// <summary>--screenshot: the shell as it stands once the opening has settled, to OUT as PNG; then the program ends.</summary>
    private async Task CaptureAsync(string output)
    {
        try
        {
            // Waiting for ApplicationIdle lets pending layout and rendering finish so the capture
            // shows the settled window.
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            if (web?.CoreWebView2 is { } page)
            {
                // If the page has not loaded within ten seconds WaitAsync throws, the catch logs
                // it, and the program still shuts down.
                await pageReady.Task.WaitAsync(TimeSpan.FromSeconds(10));
                await using var capture = File.Create(output);
                await page.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, capture);
                Application.Current.Shutdown();
                return;
            }
            var target = (FrameworkElement)Content;
            var dpi = VisualTreeHelper.GetDpi(this);
            // The bitmap is sized in device pixels: an 800-wide window at a 1.5 scale gives 1200
            // pixels.
            var bitmap = new RenderTargetBitmap((int)(target.ActualWidth * dpi.DpiScaleX), (int)(target.ActualHeight * dpi.DpiScaleY),
                dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
            bitmap.Render(target);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            await using var file = File.Create(output);
            encoder.Save(file);
        }
        catch (Exception error)
        {
            Log.Write("captura falhou: " + error.Message);
        }
        // Reached after a classic capture or any failure, so a screenshot run always ends.
        Application.Current.Shutdown();
    }
}
