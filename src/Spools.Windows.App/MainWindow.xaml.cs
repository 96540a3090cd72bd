/*
 * Runs the app's main window, which finds or starts the background provider process, polls its
 * status every two seconds and restarts it with a growing delay when it stops answering and its
 * process has gone. The constructor reads the last update result and the saved settings, builds
 * the tray icon and then calls StartAsync without waiting. StartAsync connects first and only then
 * starts the poll timer and the daily update timer. The flags polling, busy and exiting are shared
 * guards: PollAsync, ExecuteAsync and the update check each return early rather than overlap with
 * work already running. Banner InfoBars are opened through SetBarOpen, and SyncBarVisibility
 * collapses them again when they close.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;
using Windows.UI;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;
using Microsoft.Win32;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;

namespace Spools.Windows.App;

public sealed partial class MainWindow : Window {
    private readonly ClientConfiguration configuration;
    private readonly string configurationPath;
    private readonly ProviderClient client;
    private readonly CrashReporting crashReporting;
    /// <summary>
    /// Each update check links a 25 second deadline to this token, so cancelling it also ends a
    /// running check.
    /// </summary>
    private readonly CancellationTokenSource updateLifetime = new();
    private readonly UpdateFeed updateFeed;
    /// <summary>
    /// Drives PollAsync; it is started only at the end of StartAsync, even when the first
    /// connection failed, so polling takes over recovery.
    /// </summary>
    private readonly DispatcherTimer timer = new() {Interval = TimeSpan.FromSeconds(2)};
    private readonly DispatcherTimer updateTimer = new() {Interval = TimeSpan.FromHours(24)};
    /// <summary>
    /// Per-user Run key; the app's entry in it is the value named after configuration.PipeName.
    /// </summary>
    private const string StartupRegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private readonly Dictionary<string, DriveRow> driveRows = [];
    private readonly Dictionary<string, UploadRow> uploadRows = [];
    private readonly Dictionary<string, TextBlock> changeRetryLabels = [];
    private bool checkingUpdates;
    private bool downloadingUpdate;
    /// <summary>
    /// While this is set, CheckUpdatesAsync does nothing; CancelPendingUpdateClicked clears it.
    /// </summary>
    private UpdateFeed.Downloaded? pendingInstaller;
    private readonly Forms.NotifyIcon tray;
    /// <summary>
    /// providerUnavailable starts true, so the first answer that reaches AcceptProvider logs
    /// provider_connected and closes RecoveryBar.
    /// </summary>
    private bool polling, busy, exiting, providerUnavailable = true;
    private ProviderStatus? lastStatus;
    /// <summary>
    /// Plan link of the storage bar currently shown, or null when no organization is full.
    /// </summary>
    private string? planUrl;
    /// <summary>
    /// Stopwatch timestamp of the first unanswered poll in the current outage; any answer clears
    /// it.
    /// </summary>
    private long? unansweredSince;
    private readonly string proxiesPreference;
    private bool proxiesEnabled, updatingProxies;
    /// <summary>
    /// While false, closing the window only hides it to the tray.
    /// </summary>
    private bool closingWindow;
    /// <summary>
    /// The toggle handlers ignore events until the constructor has set every toggle from the stored
    /// state.
    /// </summary>
    private bool initialized;
    private string? renderedActivity, renderedChanges;
    private ProviderStatus? lastUploadStatus;
    private long observedCacheLimit;
    private bool updatingStartup, updatingCrashReporting;
    /// <summary>
    /// Handle of the provider that last answered, whether this window launched it or found it by
    /// process id.
    /// </summary>
    private Process? providerProcess;
    /// <summary>
    /// Consecutive failed restarts; PollAsync waits 5 &lt;&lt; recoveryAttempts seconds after a
    /// failure, so 1 gives 10 s and 2 gives 20 s.
    /// </summary>
    private int recoveryAttempts;
    private bool recoveryPaused, retryRequested;
    /// <summary>
    /// Start of the current stretch of answered polls; null while the provider is unanswered.
    /// </summary>
    private long? healthySince;
    /// <summary>
    /// Timestamp of the last failed recovery; 0 means none has failed yet, so no backoff applies.
    /// </summary>
    private long failedSince;

    public MainWindow(ClientConfiguration configuration, string configurationPath, CrashReporting crashReporting) {
        this.configuration = configuration;
        this.configurationPath = configurationPath;
        this.crashReporting = crashReporting;
        this.updateFeed = UpdateFeed.FromBuild();
        client = new ProviderClient(configuration);
        InitializeComponent();
        SignInLogo.Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(Path.Combine(AppContext.BaseDirectory,
            "Assets", "SpoolsLogo.png")));
        // Each banner's visibility follows its IsOpen state at start and whenever IsOpen changes,
        // including when the user closes it.
        foreach (var bar in new[] {UpdateResultBar, ErrorBar, RecoveryBar, ConnectionWaitBar, StorageFullBar}) {
            SyncBarVisibility(bar);
            bar.RegisterPropertyChangedCallback(InfoBar.IsOpenProperty, (sender, _) =>
                SyncBarVisibility((InfoBar)sender));
        }
        CheckUpdatesButton.IsEnabled = updateFeed is not null;
        var version = typeof(UpdateFeed).Assembly.GetName().Version;
        // Version.Build is -1 when the build number is unset, so a 1.4 assembly with no build
        // number shows "Spools 1.4.0".
        VersionText.Text = version is null ? "Spools" : $"Spools {version.Major}.{version.Minor}.{Math.Max(0, version.Build)}";
        UpdateDescription.Text = updateFeed is null ? "This development build does not receive updates." : "";
        UpdateDescription.Visibility = updateFeed is null ? Visibility.Visible : Visibility.Collapsed;
        var resultPath = Path.Combine(configuration.DataDirectory, "update-result.json");
        // The result is shown once and then deleted. A malformed file or a missing property throws
        // before File.Delete, so the error is reported again on the next launch.
        if (File.Exists(resultPath)) {
            try {
                using var document = JsonDocument.Parse(File.ReadAllText(resultPath));
                UpdateResultBar.Message = document.RootElement.GetProperty("message").GetString();
                UpdateResultBar.Severity = document.RootElement.GetProperty("succeeded").GetBoolean()
                    ? InfoBarSeverity.Success : InfoBarSeverity.Error;
                SetBarOpen(UpdateResultBar, true);
                File.Delete(resultPath);
            } catch (Exception error) {
                SetUpdateText("Could not read the last update result: " + error.Message);
            }
        }
        proxiesPreference = Path.Combine(configuration.DataDirectory, "proxies-enabled.json");
        try {
            // A missing file means off; an unreadable file leaves the setting off and reports the
            // error.
            proxiesEnabled = File.Exists(proxiesPreference) &&
                             JsonSerializer.Deserialize<bool>(File.ReadAllText(proxiesPreference));
        } catch (Exception error) {
            ShowError("Could not read the Proxies setting: " + error.Message);
        }
        ProxiesToggle.IsOn = proxiesEnabled;
        CrashReportingToggle.IsOn = crashReporting.Enabled;
        CrashReportingDescription.Text = crashReporting.Configured
            ? "No file contents or memory dumps"
            : "Not available in this build";
        try {
            using var startup = Registry.CurrentUser.OpenSubKey(StartupRegistryPath);
            StartupToggle.IsOn = startup?.GetValue(configuration.PipeName) is string;
        } catch (Exception error) {
            // A missing Run key means off. A real registry failure must be shown and kept inert.
            StartupToggle.IsEnabled = false;
            ShowStartupProblem("Could not read Windows startup settings: " + error.Message);
        }
        // Set only after the toggles above, because assigning IsOn raises their Toggled handlers,
        // which must return early here.
        initialized = true;
        SystemBackdrop = new MicaBackdrop();
        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "Spools.ico"));
        AppWindow.Resize(new SizeInt32(900, 620));

        var menu = new Forms.ContextMenuStrip();
        // Tray menu callbacks are enqueued on the window's DispatcherQueue so they run on its UI
        // thread.
        menu.Items.Add("Open Spools", null, (_, _) => DispatcherQueue.TryEnqueue(Show));
        menu.Items.Add("Exit Spools", null, (_, _) => DispatcherQueue.TryEnqueue(async () => await ExitAsync(null)));
        tray = new Forms.NotifyIcon {
            Text = "Spools",
            Icon = new Drawing.Icon(Path.Combine(AppContext.BaseDirectory, "Assets", "Spools.ico"),
                Forms.SystemInformation.SmallIconSize),
            ContextMenuStrip = menu,
            Visible = true
        };
        tray.DoubleClick += (_, _) => DispatcherQueue.TryEnqueue(Show);
        // Marking the close as handled keeps the window alive in the tray unless closingWindow was
        // set first.
        Closed += (_, args) => {
            if (!closingWindow) {
                args.Handled = true;
                AppWindow.Hide();
            }
        };

        // The handler is an async lambda, so ticks do not wait for each other; the guards in
        // PollAsync stop a tick from overlapping a running poll.
        timer.Tick += async (_, _) => await PollAsync();
        updateTimer.Tick += async (_, _) => await CheckUpdatesAsync();
        // Not awaited; StartAsync catches and reports its own failures.
        _ = StartAsync();
    }

    public void Show() { AppWindow.Show(); Activate(); }

    /// <summary>
    /// The bar and the Banners container are made visible before IsOpen is set. Closing only clears
    /// IsOpen and leaves the collapse to SyncBarVisibility.
    /// </summary>
    private void SetBarOpen(InfoBar bar, bool open) {
        if (open) {
            bar.Visibility = Visibility.Visible;
            if (bar.Parent == Banners) Banners.Visibility = Visibility.Visible;
        }
        bar.IsOpen = open;
    }

    // InfoBar intentionally consumes its own closed state. Every explicit open path still goes
    // through SetBarOpen, so Banners can simply mirror the children's complete local visibility.
    private void SyncBarVisibility(InfoBar bar) {
        bar.Visibility = bar.IsOpen ? Visibility.Visible : Visibility.Collapsed;
        Banners.Visibility = UpdateResultBar.IsOpen || ErrorBar.IsOpen || RecoveryBar.IsOpen
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void CheckUpdatesClicked(object sender, RoutedEventArgs args) => await CheckUpdatesAsync();

    private async Task CheckUpdatesAsync() {
        // Only one check runs at a time, and none runs while a download is in progress, during
        // exit or after an install has been deferred.
        if (updateFeed is null || checkingUpdates || downloadingUpdate || exiting || pendingInstaller is not null) return;
        checkingUpdates = true;
        SetUpdateText("Checking for updates…");
        InstallUpdateButton.Visibility = Visibility.Collapsed;
        try {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(updateLifetime.Token);
            // A check that exceeds 25 s is cancelled, and the catch below reports it as a failed
            // check.
            deadline.CancelAfter(TimeSpan.FromSeconds(25));
            var available = await updateFeed.CheckAsync(deadline.Token);
            SetUpdateText(available is null ? "Spools is up to date."
                : $"Spools {available.Version} is available.\n{available.ReleaseNotes}");
            InstallUpdateButton.Visibility = available is null ? Visibility.Collapsed : Visibility.Visible;
            LogRecovery("update_check_completed", new {available = available is not null, version = available?.Version.ToString()});
        } catch (Exception error) {
            SetUpdateText("Could not check for updates. Try again later.");
            LogRecovery("update_check_failed", new {errorType = error.GetType().Name});
        } finally { checkingUpdates = false; }
    }

    /// <summary>
    /// Drops the deferred install. Focus moves to the Settings item before the clicked button
    /// collapses, and update checks are enabled again.
    /// </summary>
    private void CancelPendingUpdateClicked(object sender, RoutedEventArgs args) {
        if (exiting || pendingInstaller is null) return;
        LogRecovery("update_install_defer_cancelled", new {version = pendingInstaller.Version.ToString()});
        pendingInstaller = null;
        ((Control)Navigation.SettingsItem).Focus(FocusState.Programmatic);
        CancelPendingUpdateButton.Visibility = Visibility.Collapsed;
        CheckUpdatesButton.IsEnabled = true;
        SetUpdateText("Install on quit cancelled. You can still choose Install update.");
    }

    /// <summary>
    /// Whatever the outcome, the finally block shows the state crash reporting actually ended in.
    /// updatingCrashReporting stops the Toggled event raised by that assignment from starting
    /// another change.
    /// </summary>
    private async void CrashReportingToggled(object sender, RoutedEventArgs args) {
        if (!initialized || updatingCrashReporting) return;
        updatingCrashReporting = true;
        CrashReportingToggle.IsEnabled = false;
        try { await crashReporting.SetEnabledAsync(CrashReportingToggle.IsOn); }
        catch (Exception error) { ShowError("Could not update crash reporting: " + error.Message); }
        finally {
            CrashReportingToggle.IsOn = crashReporting.Enabled;
            CrashReportingToggle.IsEnabled = true;
            updatingCrashReporting = false;
        }
    }

    private async Task StartAsync() {
        // Holding polling blocks any PollAsync, including one started by Try again, until the
        // first connection attempt has finished.
        polling = true;
        try {
            // An existing provider is used if one answers. A timeout, an I/O failure or a
            // cancellation starts a new one instead; any other error goes straight to the failure
            // path.
            try { AcceptProvider(await ReadProviderAsync()); }
            catch (Exception error) when (error is TimeoutException or IOException or OperationCanceledException)
                { AcceptProvider(await LaunchProviderAsync()); }
        } catch (Exception error) {
            var message = error.Message;
            try { ClientLog.Write(configuration, "app_start_failed", new { error.Message }); }
            catch (Exception logError) { message += " Diagnostic logging also failed: " + logError.Message; }
            ShowError(message);
            try { tray.ShowBalloonTip(5000, "Spools could not connect", message, Forms.ToolTipIcon.Warning); }
            catch (Exception balloonError) { ShowError(message + " Notification also failed: " + balloonError.Message); }
            // Counts as the first failed recovery, so PollAsync waits 5 << 1 = 10 s before
            // restarting.
            RecoveryFailed(message);
        } finally {
            polling = false;
            if (!exiting) timer.Start();
        }
        if (!exiting && updateFeed is not null) {
            updateTimer.Start();
            // Kick update discovery after polling exits so a patient check cannot delay provider
            // diagnostics. The update loop keeps its own lifecycle and never emits overlap.
            await CheckUpdatesAsync();
        }
    }

    // Sends one command while holding busy and the busy ring, renders the status the reply
    // carries and shows its error. Null when another action is running or no provider answered.
    private async Task<ProviderReply?> ExecuteAsync(ProviderCommand command) {
        // Holding busy also makes PollAsync skip its ticks until the reply arrives.
        if (busy || exiting) return null;
        busy = true;
        BusyRing.IsActive = true;
        try {
            var reply = await client.SendAsync(command, CancellationToken.None);
            // A reply that carries a status goes through AcceptProvider, which also marks the
            // provider as answering again.
            if (reply.Status is not null) AcceptProvider(reply);
            if (reply.Error is not null) ShowError(reply.Error);
            return reply;
        } catch (Exception error) when (error is TimeoutException or IOException or OperationCanceledException) {
            ShowError("Spools could not reach its background service: " + error.Message);
            return null;
        } finally {
            busy = false;
            BusyRing.IsActive = false;
        }
    }

    private void ShowError(string message) {
        ErrorBar.Message = message;
        SetBarOpen(ErrorBar, true);
    }

    private async Task ShowErrorAsync(string title, string message) =>
        await new ContentDialog {XamlRoot = Content.XamlRoot, Title = title, Content = message, CloseButtonText = "OK"}.ShowAsync();

    // A status error opens the bar only when its message changes, so a bar the user closed stays
    // closed while the same problem lasts.
    private void ShowStatusError(ProviderStatus status) {
        if (ErrorBar.Message != status.Error) ShowError(status.Error);
    }

    private void ShowStartupProblem(string message) => ShowError(message);

    private void SetUpdateText(string text) {
        UpdateDescription.Text = text;
        UpdateDescription.Visibility = Visibility.Visible;
    }

    // Logging failures are ignored: the log only records what the window already shows.
    private void LogRecovery(string eventName, object fields) {
        try { ClientLog.Write(configuration, eventName, fields); } catch (Exception) { }
    }

    // Reads the status again and rebuilds the change and activity rows from it.
    private async Task RefreshAllAsync() {
        // Both rendered caches are cleared before the status read, so the rows are rebuilt from
        // its reply.
        renderedChanges = renderedActivity = null;
        await ExecuteAsync(new ProviderCommand("status"));
    }

    // The storage bar names the first organization whose usage reached its limit; planUrl keeps
    // the bar shown for that organization, so a bar the user closed stays closed.
    private void RenderPlan(ProviderStatus status) {
        // A LimitBytes of 0 or less never counts as full. With 10 GB used of a 10 GB limit the
        // organization is full.
        var full = status.Storage?.FirstOrDefault(storage => storage.LimitBytes > 0 && storage.UsedBytes >= storage.LimitBytes);
        var url = full is null ? null
            : $"{configuration.AccountOrigin ?? configuration.ApiOrigin}/organizations/{Uri.EscapeDataString(full.OrganizationId)}/plan";
        // The same link as before means the same state, so a bar the user closed is not reopened.
        if (url == planUrl) return;
        planUrl = url;
        StorageFullBar.Message = "Your organization's storage is full. Free up space or upgrade the plan, then retry uploads.";
        StorageFullBar.ActionButton = url is null ? null : new HyperlinkButton {Content = "Manage plan", NavigateUri = new Uri(url)};
        SetBarOpen(StorageFullBar, url is not null);
    }

    // Sends a connect or disconnect and keeps the busy ring on until the polled status shows the
    // provider settled that request. A refused request puts the switch back.
    private async Task RequestDriveAsync(string driveId, string action) {
        var reply = await ExecuteAsync(new ProviderCommand(action, driveId));
        // Continues only for a reply with no error and a request number. Otherwise the drives are
        // redrawn from the last status so the switch shows the real state.
        if (reply is not {Error: null, Request: { } request}) {
            if (lastStatus is not null) RenderDrives(lastStatus);
            return;
        }
        BusyRing.IsActive = true;
        try {
            // Checks lastStatus every 250 ms until the drive's Settled value reaches the request
            // number. Timer polls run in the meantime because busy is already released. The wait
            // also ends on exit, when the provider stops answering or when the drive disappears.
            while (!exiting && !providerUnavailable &&
                   lastStatus?.Drives.FirstOrDefault(drive => drive.Drive.Id == driveId) is {} drive && drive.Settled < request)
                await Task.Delay(250);
        } finally { BusyRing.IsActive = busy; }
    }

    private async void CancelSignInClicked(object sender, RoutedEventArgs args) => await ExecuteAsync(new ProviderCommand("cancelSignIn"));

    private void StartupToggled(object sender, RoutedEventArgs args) {
        if (!initialized || updatingStartup) return;
        updatingStartup = true;
        try {
            // CreateSubKey also opens the key when it already exists. DeleteValue with false does
            // not throw when there is no entry.
            using var startup = Registry.CurrentUser.CreateSubKey(StartupRegistryPath);
            if (StartupToggle.IsOn)
                startup.SetValue(configuration.PipeName, $"\"{Environment.ProcessPath}\" --config \"{configurationPath}\" --background");
            else startup.DeleteValue(configuration.PipeName, false);
        } catch (Exception error) {
            // Turning the switch back raises Toggled again; updatingStartup makes that call return
            // at once.
            StartupToggle.IsOn = !StartupToggle.IsOn;
            ShowStartupProblem("Could not change Windows startup settings: " + error.Message);
        } finally { updatingStartup = false; }
    }

    private void ProxiesToggled(object sender, RoutedEventArgs args) {
        if (!initialized || updatingProxies) return;
        updatingProxies = true;
        try {
            Directory.CreateDirectory(configuration.DataDirectory);
            // The field changes only after the file is written, so a failed write reverts the
            // switch to the value last saved.
            File.WriteAllText(proxiesPreference, JsonSerializer.Serialize(ProxiesToggle.IsOn));
            proxiesEnabled = ProxiesToggle.IsOn;
            if (lastStatus is not null) RenderDrives(lastStatus);
        } catch (Exception error) {
            ProxiesToggle.IsOn = proxiesEnabled;
            ShowError("Could not save the Proxies setting: " + error.Message);
        } finally { updatingProxies = false; }
    }

    private async Task<ProviderReply> ReadProviderAsync() {
        // Every status read gets its own 10 second deadline, so a hung pipe surfaces as a
        // cancellation.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        return await client.SendAsync(new ProviderCommand("status"), timeout.Token);
    }

    // Starts the provider beside the app with this configuration and waits up to 30 seconds for it
    // to answer; a provider that exits first is reported with its exit code.
    private async Task<ProviderReply> LaunchProviderAsync() {
        // Releases the old handle first, so it does not stay behind once a new process is started.
        providerProcess?.Dispose();
        providerProcess = null;
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Spools.Windows.Provider.exe")) {
            UseShellExecute = false, CreateNoWindow = true, ArgumentList = {"--config", configurationPath}
        };
        providerProcess = Process.Start(start) ?? throw new IOException("The Spools provider did not start.");
        LogRecovery("provider_launched", new {providerProcess.Id});
        var started = Stopwatch.GetTimestamp();
        while (true) {
            // Retries every 250 ms. Because each read may itself wait up to 10 s, a read begun at
            // 29 s can stretch the total to about 39 s before the last error is rethrown.
            try { return await ReadProviderAsync(); }
            catch (Exception error) when (error is TimeoutException or IOException or OperationCanceledException) {
                // A process that has exited cannot answer, so its exit code is reported at once
                // instead of waiting out the 30 seconds.
                if (providerProcess.HasExited) throw new IOException($"The Spools provider exited with code {providerProcess.ExitCode}.");
                if (Stopwatch.GetElapsedTime(started) > TimeSpan.FromSeconds(30)) throw;
                await Task.Delay(250);
            }
        }
    }

    // Takes an answering provider: keeps its process (also one this window did not start, so exit
    // can wait for it) and renders its status.
    private void AcceptProvider(ProviderReply reply) {
        var status = reply.Status;
        // The handle is replaced when there is none, when it has exited or when another process
        // answered. A process id that no longer exists throws ArgumentException, and the old
        // handle is kept.
        if (providerProcess is null or {HasExited: true} || providerProcess.Id != status.ProcessId) {
            try {
                var process = Process.GetProcessById(status.ProcessId);
                providerProcess?.Dispose();
                providerProcess = process;
            } catch (ArgumentException) { }
        }
        unansweredSince = null;
        // Only the first answer of a healthy stretch sets this, so the one-minute reset in
        // PollAsync counts from there.
        healthySince ??= Stopwatch.GetTimestamp();
        if (providerUnavailable) {
            providerUnavailable = false;
            SetBarOpen(RecoveryBar, false);
            LogRecovery("provider_connected", new {status.ProcessId});
        }
        Render(status);
    }

    // Polls the status. When the provider stops answering and its process is gone, it is started
    // again, waiting 5 s, 10 s, 20 s between failed attempts; after three failures restarts pause
    // until Try again. A minute of answers starts the count over.
    private async Task PollAsync() {
        // Skipped while another poll, a command or exit is in progress.
        if (polling || busy || exiting) return;
        polling = true;
        try {
            try {
                AcceptProvider(await ReadProviderAsync());
                // After more than a minute of answers, the restart count starts from zero again.
                if (Stopwatch.GetElapsedTime(healthySince!.Value) > TimeSpan.FromMinutes(1)) recoveryAttempts = 0;
                return;
            } catch (Exception error) when (error is TimeoutException or IOException or OperationCanceledException) {
                // A single missed answer ends the healthy stretch; unansweredSince keeps the start
                // of the outage.
                healthySince = null;
                unansweredSince ??= Stopwatch.GetTimestamp();
                if (!providerUnavailable) {
                    providerUnavailable = true;
                    LogRecovery("provider_unanswered", new {errorType = error.GetType().Name});
                    // Drives are redrawn once, when the provider first stops answering.
                    if (lastStatus is not null) RenderDrives(lastStatus);
                }
            }
            // A provider that still runs is busy or stuck; a second one could not take its lock.
            if (providerProcess is {HasExited: false}) return;
            // Try again clears the pause and the count and restarts without waiting.
            if (retryRequested) {
                retryRequested = recoveryPaused = false;
                recoveryAttempts = 0;
            } else if (recoveryPaused || failedSince != 0 &&
                       Stopwatch.GetElapsedTime(failedSince) < TimeSpan.FromSeconds(5 << recoveryAttempts)) return;
            try {
                // unansweredSince always has a value here, because only the unanswered path
                // reaches this point.
                LogRecovery("provider_restart", new {recoveryAttempts, unansweredSeconds = Stopwatch.GetElapsedTime(unansweredSince.Value).TotalSeconds});
                AcceptProvider(await LaunchProviderAsync());
            } catch (Exception error) {
                RecoveryFailed("Spools could not restart its background service: " + error.Message);
            }
        } finally { polling = false; }
    }

    private void RecoveryFailed(string message) {
        failedSince = Stopwatch.GetTimestamp();
        // The first and second failures only promise another attempt; the third pauses restarts
        // until Try again.
        recoveryPaused = ++recoveryAttempts >= 3;
        RecoveryBar.Message = message + (recoveryPaused ? " Choose Try again to restart it." : " Spools will try again shortly.");
        SetBarOpen(RecoveryBar, true);
        LogRecovery("provider_recovery_failed", new {recoveryAttempts, recoveryPaused});
    }

    private async void RetryProviderClicked(object sender, RoutedEventArgs args) {
        // If a poll is already running, PollAsync returns at once and the flag is picked up on a
        // later timer tick.
        retryRequested = true;
        SetBarOpen(RecoveryBar, false);
        await PollAsync();
    }
}
