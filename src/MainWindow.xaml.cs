/*
 * Main launcher window. The constructor picks the client folder, and on load the window copies
 * runtime files into LocalAppData, starts a background reachability poll of the game server and
 * runs a patch check. Patch progress drives the progress bars, and the result decides whether the
 * action button launches the game or retries the check. Every exit path shown here (window
 * closing, the close button, a successful launch) cancels both token sources and ends the process
 * with Environment.Exit. _clientDir is shared by logging, patching, settings and the LocalAppData
 * sync.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Linq;

namespace NeoLauncher;

public partial class MainWindow : Window
{
    /// <summary>
    /// Folder holding the client executables; assigned once in the constructor and passed to
    /// PatchEngine, SettingsWindow and SyncAppDataDlls.
    /// </summary>
    private readonly string _clientDir;
    /// <summary>
    /// Replaced by a fresh engine on every patch attempt, so a retry rereads .patch_build and
    /// launcher.cfg.
    /// </summary>
    private PatchEngine? _patchEngine;
    /// <summary>
    /// Cancels the in-flight patch run; StartPatchCheckAsync cancels the previous source before
    /// creating a new one.
    /// </summary>
    private CancellationTokenSource? _patchCts;
    private void Log(string msg) {
        try {
            // Falls back to the process folder, then the app base directory, when _clientDir is
            // null; write errors are ignored so logging never interrupts the UI flow.
            string logPath = Path.Combine(_clientDir ?? Path.GetDirectoryName(System.Environment.ProcessPath) ?? AppContext.BaseDirectory, "launcher_debug.log");
            File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss.fff}] {msg}\n");
        } catch { }
    }

    /// <summary>
    /// Probed by PollServerStatusAsync with a plain TCP connect only; no data is sent or read.
    /// </summary>
    private const string ServerHost = "203.0.113.10";
    private const int ServerPort = 15100;

    /// <summary>
    /// Window-lifetime token; cancelling it stops the status polling loop.
    /// </summary>
    private readonly CancellationTokenSource _appCts = new();

    public MainWindow()
    {
        InitializeComponent();
        // Search order for the client folder: the process executable's folder, then
        // AppContext.BaseDirectory, then a fixed development folder. Either of the two executable
        // names counts as a match.
        string exeDir = Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;
        string baseDir = AppContext.BaseDirectory;
        if (File.Exists(Path.Combine(exeDir, "knightonline.exe")) || File.Exists(Path.Combine(exeDir, "knightonline_core.exe"))) {
            _clientDir = exeDir;
        } else if (File.Exists(Path.Combine(baseDir, "knightonline.exe")) || File.Exists(Path.Combine(baseDir, "knightonline_core.exe"))) {
            _clientDir = baseDir;
        } else {
            // Hardcoded dev fallback
            string devDir = @"C:\Users\devuser\Desktop\GameClient\GameClient";
            if (Directory.Exists(devDir) && (File.Exists(Path.Combine(devDir, "knightonline.exe")) || File.Exists(Path.Combine(devDir, "knightonline_core.exe")))) {
                _clientDir = devDir;
            } else {
                // When nothing matches, exeDir is used anyway, so launching later shows the
                // not-found message and patching writes into this folder.
                _clientDir = exeDir;
            }
        }
        Log($"MainWindow constructor initialized with _clientDir: {_clientDir}");
        // Handlers are attached only after _clientDir is set, so both see a resolved folder.
        Loaded += MainWindow_Loaded;
        Closing += MainWindow_Closing;
    }

    /// <summary>
    /// Exceptions are caught and logged here because an async void handler would otherwise send
    /// them to the dispatcher crash handler.
    /// </summary>
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        try {
            Log("MainWindow_Loaded fired");
            // Sync .NET 10 runtime and LibreKO.dll to %LOCALAPPDATA% data dirs BEFORE launching the client executable
            SyncAppDataDlls();

            // Fire-and-forget: the poll runs until _appCts is cancelled and is not awaited, so the
            // patch check starts at once.
            _ = PollServerStatusAsync(_appCts.Token);
            await StartPatchCheckAsync();
        }
        catch (Exception ex)
        {
            Log($"FATAL ERROR in MainWindow_Loaded: {ex}");
        }
    }

    private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // The stack trace is logged to show what triggered the close.
        Log($"MainWindow_Closing fired! StackTrace: {Environment.StackTrace}");
        _patchCts?.Cancel();
        _appCts.Cancel();
        // Exits with code 0 right away, so the close is never cancelled and pending background
        // tasks do not keep the process alive.
        Environment.Exit(0);
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // WPF's DragMove requires the left button to be down, hence the check.
        if (e.LeftButton == MouseButtonState.Pressed)
            DragMove();
    }

    private void BtnMinimize_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        _patchCts?.Cancel();
        _appCts.Cancel();
        Environment.Exit(0);
    }

    /// <summary>
    /// Opens the settings dialog modally, owned by this window; any failure while creating or
    /// showing it is reported in a message box instead of crashing the launcher.
    /// </summary>
    public void BtnSettings_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var settingsWin = new SettingsWindow(_clientDir)
            {
                Owner = this
            };
            settingsWin.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Tidak dapat membuka pengaturan: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnAction_Click(object sender, RoutedEventArgs e)
    {
        // The button's content doubles as state: StartPatchCheckAsync sets "RETRY" after a failed
        // run, so a click reruns the check; any other content launches the game. The button is
        // disabled while a check is running.
        if (BtnAction.Content?.ToString() == "RETRY")
        {
            _ = StartPatchCheckAsync();
            return;
        }

        // Launch the game
        string coreExe = Path.Combine(_clientDir, "knightonline_core.exe");
        string defaultExe = Path.Combine(_clientDir, "knightonline.exe");
        // The core executable is preferred when present; otherwise the default executable is used.
        string targetExe = File.Exists(coreExe) ? coreExe : defaultExe;

        if (!File.Exists(targetExe))
        {
            MessageBox.Show("File game tidak ditemukan!", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Final pre-launch re-sync of .NET 10 runtime and LibreKO.dll to LocalAppData
        SyncAppDataDlls();

        // Hidden before the start so a successful launch never shows the launcher again; the catch
        // shows it again on failure.
        Hide(); // Hide launcher immediately

        try
        {
            // Started through the shell with the client folder as working directory, so the game's
            // relative paths resolve there; "--from-launcher" is the only argument.
            var psi = new ProcessStartInfo
            {
                FileName = targetExe,
                Arguments = "--from-launcher",
                WorkingDirectory = _clientDir,
                UseShellExecute = true
            };
            Process.Start(psi);
            
            // The launched game runs as a separate process, so the launcher can cancel its work
            // and exit at once.
            _patchCts?.Cancel();
            _appCts.Cancel();
            Environment.Exit(0);
        }
        catch (Exception ex)
        {
            Show(); // Show launcher back on error
            MessageBox.Show($"Gagal menjalankan game: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Cancels any previous run, builds a new engine, forwards its progress to the UI, runs the
    /// check on the thread pool, then syncs LocalAppData and re-enables the button as START on
    /// success or RETRY on failure.
    /// </summary>
    private async Task StartPatchCheckAsync()
    {
        try {
            Log("StartPatchCheckAsync started");
            _patchCts?.Cancel();
            _patchCts = new CancellationTokenSource();

            BtnAction.IsEnabled = false;
            BtnAction.Content = "START";
            
            // Passing null as the base URL lets the engine take the URL and channel from
            // launcher.cfg, or fall back to its default URL and the "live" channel.
            _patchEngine = new PatchEngine(_clientDir, null, "live");
            _patchEngine.ProgressChanged += (filePct, totalPct, status, speed) =>
            {
                // ProgressChanged fires on a thread-pool thread, so updates are marshalled to the
                // UI thread; BeginInvoke is asynchronous, so downloads never wait for rendering.
                Dispatcher.BeginInvoke(() =>
                {
                    try {
                        PrgFile.Value = filePct;
                        PrgTotal.Value = totalPct;
                        // Math.Round uses banker's rounding by default: 37.6 shows 38, 36.5 shows
                        // 36.
                        TxtPercentNum.Text = $"{Math.Round(totalPct)}";
                        TxtStatus.Text = status;
                        TxtSpeed.Text = speed;
                        TxtClientVersion.Text = $"Client version: {_patchEngine.CurrentBuild}";
                    } catch (Exception ex) {
                        Log("Error in ProgressChanged UI update: " + ex.Message);
                    }
                });
            };

            Log("Calling _patchEngine.CheckAndApplyPatchesAsync...");
            // Task.Run keeps the engine's synchronous work, such as file hashing, off the UI
            // thread; the engine catches its own errors and returns false rather than throwing.
            bool ok = await Task.Run(() => _patchEngine.CheckAndApplyPatchesAsync(_patchCts.Token));
            Log($"_patchEngine.CheckAndApplyPatchesAsync returned: {ok}");
            
            // Final tail sync once patching and version updates are complete
            SyncAppDataDlls();

            Dispatcher.BeginInvoke(() =>
            {
                try {
                    TxtClientVersion.Text = $"Client version: {_patchEngine.CurrentBuild}";
                    BtnAction.IsEnabled = true;
                    
                    // ok is true only when every file matched or was installed; cancellation or
                    // any error leaves the button as RETRY.
                    if (ok)
                    {
                        BtnAction.Content = "START";
                        TxtPercentNum.Text = "100";
                        PrgFile.Value = 100;
                        PrgTotal.Value = 100;
                    }
                    else
                    {
                        BtnAction.Content = "RETRY";
                    }
                } catch (Exception ex) {
                    Log("Error in completion UI update: " + ex.Message);
                }
            });
        } catch (Exception ex) {
            Log($"FATAL ERROR in StartPatchCheckAsync: {ex}");
        }
    }

    /// <summary>
    /// Every 10 seconds, tries a TCP connect capped at 2.5 seconds and shows the server as online
    /// only if the connection succeeded. The loop ends when ct is cancelled during the delay.
    /// </summary>
    private async Task PollServerStatusAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            bool online = false;
            try
            {
                // The linked source lets either the 2.5 s timeout or app shutdown abort the
                // connect; any failure, including the timeout, counts as offline.
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(2500); // strict 2.5s connect timeout

                using var tcpClient = new TcpClient();
                try
                {
                    await tcpClient.ConnectAsync(ServerHost, ServerPort, cts.Token);
                    online = tcpClient.Connected;
                }
                catch
                {
                    online = false;
                }

                // UI updates are skipped once shutdown has begun, so a closing window is not
                // touched.
                if (!ct.IsCancellationRequested)
                {
                    Dispatcher.BeginInvoke(() =>
                    {
                        try
                        {
                            if (online)
                            {
                                DotStatus.Fill = new SolidColorBrush(Color.FromRgb(0x10, 0xb9, 0x81));
                                TxtServerStatus.Text = "Server online - protocol 2619";
                                TxtServerStatus.Foreground = new SolidColorBrush(Color.FromRgb(0x8a, 0x96, 0xa8));
                            }
                            else
                            {
                                DotStatus.Fill = new SolidColorBrush(Color.FromRgb(0xef, 0x44, 0x44));
                                TxtServerStatus.Text = "Server offline";
                                TxtServerStatus.Foreground = new SolidColorBrush(Color.FromRgb(0xf8, 0x71, 0x71));
                            }
                        }
                        catch { }
                    });
                }
            }
            catch { }

            try
            {
                // The delay starts after each probe, so probes are 10 s apart plus the probe time
                // (up to about 2.5 s).
                await Task.Delay(10000, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Copies runtime files, the client DLL and the publish manifest from the client's data folders
    /// into two folders of the same names under LocalAppData. Each source is taken from the first
    /// client data folder that contains it, so the three can come from different folders. Failures
    /// are logged per target folder, so one failing target does not block the other.
    /// </summary>
    private void SyncAppDataDlls()
    {
        try
        {
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string[] runtimeDirs = [
                Path.Combine(_clientDir, "data_knightonline_windows_x86_64"),
                Path.Combine(_clientDir, "data_LibreKO_windows_x86_64")
            ];

            // runtimeDirs order decides which source wins when both folders contain a file.
            string? runtimeSrcDir = runtimeDirs.FirstOrDefault(d => File.Exists(Path.Combine(d, "coreclr.dll")));
            string? libreKoDllSrc = runtimeDirs.Select(d => Path.Combine(d, "LibreKO.dll")).FirstOrDefault(File.Exists);
            string? manifestSrc = runtimeDirs.Select(d => Path.Combine(d, ".dotnet-publish-manifest")).FirstOrDefault(File.Exists);

            string[] appDataDirs = [
                Path.Combine(localAppData, "data_LibreKO_windows_x86_64"),
                Path.Combine(localAppData, "data_knightonline_windows_x86_64")
            ];

            foreach (var appDataDir in appDataDirs)
            {
                try
                {
                    Directory.CreateDirectory(appDataDir);
                    
                    // Copy .NET runtime if missing
                    if (runtimeSrcDir != null && !File.Exists(Path.Combine(appDataDir, "coreclr.dll")))
                    {
                        foreach (var file in Directory.GetFiles(runtimeSrcDir))
                        {
                            string fileName = Path.GetFileName(file);
                            string targetPath = Path.Combine(appDataDir, fileName);
                            // Files that already exist are skipped, so overwrite only takes effect
                            // for files that are missing.
                            if (!File.Exists(targetPath))
                                File.Copy(file, targetPath, overwrite: true);
                        }
                        Log("[SyncAppDataDlls] Seeded runtime files into " + appDataDir);
                    }

                    // Synchronize .dotnet-publish-manifest marker
                    if (manifestSrc != null)
                    {
                        byte[] manifestBytesSrc = File.ReadAllBytes(manifestSrc);
                        string manifestTargetPath = Path.Combine(appDataDir, ".dotnet-publish-manifest");
                        // The manifest is compared as whole byte content, so any change in the
                        // source causes a rewrite.
                        bool shouldSyncManifest = !File.Exists(manifestTargetPath);
                        if (!shouldSyncManifest)
                        {
                            byte[] manifestBytesTarget = File.ReadAllBytes(manifestTargetPath);
                            shouldSyncManifest = !manifestBytesSrc.SequenceEqual(manifestBytesTarget);
                        }

                        if (shouldSyncManifest)
                        {
                            File.WriteAllBytes(manifestTargetPath, manifestBytesSrc);
                            Log("[SyncAppDataDlls] Synced .dotnet-publish-manifest to " + manifestTargetPath);
                        }
                    }

                    // Synchronize LibreKO.dll content if different size or content
                    if (libreKoDllSrc != null)
                    {
                        byte[] bytesSrc = File.ReadAllBytes(libreKoDllSrc);
                        string targetPath = Path.Combine(appDataDir, "LibreKO.dll");
                        // Length is compared first so a size change avoids reading the target at
                        // all. For example, a source of 1,000,000 bytes against a target of
                        // 999,800 bytes is rewritten at once, while equal sizes fall through to a
                        // byte-by-byte comparison.
                        bool shouldSync = !File.Exists(targetPath) || new FileInfo(targetPath).Length != bytesSrc.Length;
                        if (!shouldSync)
                        {
                            byte[] bytesTarget = File.ReadAllBytes(targetPath);
                            shouldSync = !bytesSrc.SequenceEqual(bytesTarget);
                        }

                        if (shouldSync)
                        {
                            File.WriteAllBytes(targetPath, bytesSrc);
                            Log($"[SyncAppDataDlls] Synced {libreKoDllSrc} to {targetPath} ({bytesSrc.Length} bytes)");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Per-target catch: a locked file in one LocalAppData folder still lets the
                    // other folder sync.
                    Log("[SyncAppDataDlls] Failed to sync to " + appDataDir + ": " + ex.Message);
                }
            }
        }
        catch (Exception ex)
        {
            Log("[SyncAppDataDlls] Error: " + ex.Message);
        }
    }
}
