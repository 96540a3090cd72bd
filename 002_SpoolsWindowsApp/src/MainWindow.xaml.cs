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
    private readonly CancellationTokenSource updateLifetime = new();
    private readonly UpdateFeed updateFeed;
    private readonly DispatcherTimer timer = new() {Interval = TimeSpan.FromSeconds(2)};
    private readonly DispatcherTimer updateTimer = new() {Interval = TimeSpan.FromHours(24)};
    private const string StartupRegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private readonly Dictionary<string, DriveRow> driveRows = [];
    private readonly Dictionary<string, UploadRow> uploadRows = [];
    private readonly Dictionary<string, TextBlock> changeRetryLabels = [];
    private bool checkingUpdates;
    private bool downloadingUpdate;
    private UpdateFeed.Downloaded? pendingInstaller;
    private readonly Forms.NotifyIcon tray;
    private bool polling, busy, exiting, providerUnavailable = true;
    private ProviderStatus? lastStatus;
    private string? planUrl;
    private long? unansweredSince;
    private readonly string proxiesPreference;
    private bool proxiesEnabled, updatingProxies;
    private bool closingWindow;
    private bool initialized;
    private string? renderedActivity, renderedChanges;
    private ProviderStatus? lastUploadStatus;
    private long observedCacheLimit;
    private bool updatingStartup, updatingCrashReporting;
    private Process? providerProcess;
    private int recoveryAttempts;
    private bool recoveryPaused, retryRequested;
    private long? healthySince;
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
        // The callback keeps each bar's Visibility matched to IsOpen, including when the user
        // closes a bar.
        foreach (var bar in new[] {UpdateResultBar, ErrorBar, RecoveryBar, ConnectionWaitBar, StorageFullBar}) {
            SyncBarVisibility(bar);
            bar.RegisterPropertyChangedCallback(InfoBar.IsOpenProperty, (sender, _) =>
                SyncBarVisibility((InfoBar)sender));
        }
        CheckUpdatesButton.IsEnabled = updateFeed is not null;
        var version = typeof(UpdateFeed).Assembly.GetName().Version;
        // Build is -1 when the version has none, so it is clamped, e.g. 1.4 shows as "Spools
        // 1.4.0".
        VersionText.Text = version is null ? "Spools" : $"Spools {version.Major}.{version.Minor}.{Math.Max(0, version.Build)}";
        UpdateDescription.Text = updateFeed is null ? "This development build does not receive updates." : "";
        UpdateDescription.Visibility = updateFeed is null ? Visibility.Visible : Visibility.Collapsed;
        var resultPath = Path.Combine(configuration.DataDirectory, "update-result.json");
        if (File.Exists(resultPath)) {
            try {
                using var document = JsonDocument.Parse(File.ReadAllText(resultPath));
                UpdateResultBar.Message = document.RootElement.GetProperty("message").GetString();
                UpdateResultBar.Severity = document.RootElement.GetProperty("succeeded").GetBoolean()
                    ? InfoBarSeverity.Success : InfoBarSeverity.Error;
                SetBarOpen(UpdateResultBar, true);
                // Deleted only after message and severity were read, so the result is shown once.
                // A file that fails to parse stays in place.
                File.Delete(resultPath);
            } catch (Exception error) {
                SetUpdateText("Could not read the last update result: " + error.Message);
            }
        }
        proxiesPreference = Path.Combine(configuration.DataDirectory, "proxies-enabled.json");
        try {
            // A missing file means off. A read or parse failure leaves proxies off and shows the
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
            // Startup counts as on only when the Run key holds a string value named after the
            // pipe.
            StartupToggle.IsOn = startup?.GetValue(configuration.PipeName) is string;
        } catch (Exception error) {
            // A missing Run key means off. A real registry failure must be shown and kept inert.
            StartupToggle.IsEnabled = false;
            ShowStartupProblem("Could not read Windows startup settings: " + error.Message);
        }
        // Set only after the toggles get their stored values, so the Toggled handlers skip those
        // assignments instead of writing them back.
        initialized = true;
        SystemBackdrop = new MicaBackdrop();
        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "Spools.ico"));
        AppWindow.Resize(new SizeInt32(900, 620));

        var menu = new Forms.ContextMenuStrip();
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
        // Closing the window only hides it to the tray unless closingWindow is set.
        Closed += (_, args) => {
            if (!closingWindow) {
                args.Handled = true;
                AppWindow.Hide();
            }
        };

        timer.Tick += async (_, _) => await PollAsync();
        updateTimer.Tick += async (_, _) => await CheckUpdatesAsync();
        // Not awaited; StartAsync reports its own failures through the error bar and tray.
        _ = StartAsync();
    }

    public void Show() { AppWindow.Show(); Activate(); }

    private void SetBarOpen(InfoBar bar, bool open) {
        if (open) {
            bar.Visibility = Visibility.Visible;
            // Only bars placed directly in Banners reveal the container.
            if (bar.Parent == Banners) Banners.Visibility = Visibility.Visible;
        }
        // Visibility is set first because assigning IsOpen = true to a bar already open fires no
        // change callback.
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
        // Also refuses while an installer is queued, so a new check cannot hide the queued
        // install.
        if (updateFeed is null || checkingUpdates || downloadingUpdate || exiting || pendingInstaller is not null) return;
        checkingUpdates = true;
        SetUpdateText("Checking for updates…");
        InstallUpdateButton.Visibility = Visibility.Collapsed;
        try {
            // Linked to updateLifetime, so cancelling it ends the check, as does the 25 second
            // deadline.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(updateLifetime.Token);
            deadline.CancelAfter(TimeSpan.FromSeconds(25));
            var version = await updateFeed.CheckAsync(deadline.Token);
            SetUpdateText(version is null ? "Spools is up to date."
                : $"Spools {version.Version} is available.\n{version.ReleaseNotes}");
            InstallUpdateButton.Visibility = version is null ? Visibility.Collapsed : Visibility.Visible;
            LogRecovery("update_check_completed", new {available = version is not null, version = version?.Version.ToString()});
        } catch (Exception error) {
            SetUpdateText("Could not check for updates. Try again later.");
            LogRecovery("update_check_failed", new {errorType = error.GetType().Name});
        } finally { checkingUpdates = false; }
    }

    private void CancelPendingUpdateClicked(object sender, RoutedEventArgs args) {
        if (exiting || pendingInstaller is null) return;
        LogRecovery("update_install_defer_cancelled", new {version = pendingInstaller.Version.ToString()});
        // Clearing this lets CheckUpdatesAsync run again.
        pendingInstaller = null;
        ((Control)Navigation.SettingsItem).Focus(FocusState.Programmatic);
        CancelPendingUpdateButton.Visibility = Visibility.Collapsed;
        CheckUpdatesButton.IsEnabled = true;
        SetUpdateText("Install on quit cancelled. You can still choose Install update.");
    }

    private async void CrashReportingToggled(object sender, RoutedEventArgs args) {
        if (!initialized || updatingCrashReporting) return;
        updatingCrashReporting = true;
        CrashReportingToggle.IsEnabled = false;
        // After any outcome the toggle is reset from crashReporting.Enabled. That assignment fires
        // Toggled again, but updatingCrashReporting is still true, so it is ignored.
        try { await crashReporting.SetEnabledAsync(CrashReportingToggle.IsOn); }
        catch (Exception error) { ShowError("Could not update crash reporting: " + error.Message); }
        finally {
            CrashReportingToggle.IsOn = crashReporting.Enabled;
            CrashReportingToggle.IsEnabled = true;
            updatingCrashReporting = false;
        }
    }

    private async Task StartAsync() {
        // Held true while the provider is first read or launched, and cleared before the poll
        // timer starts.
        polling = true;
        try {
            // Joins a running provider first. Only timeout, IO and cancellation failures lead to a
            // launch; any other error goes straight to the outer catch.
            try { AcceptProvider(await ReadProviderAsync()); }
            catch (Exception error) when (error is TimeoutException or IOException or OperationCanceledException)
                { AcceptProvider(await LaunchProviderAsync()); }
        } catch (Exception error) {
            // Failures in logging and in the balloon are folded into the message instead of
            // thrown, so that RecoveryFailed below still runs.
            var message = error.Message;
            try { ClientLog.Write(configuration, "app_start_failed", new { error.Message }); }
            catch (Exception logError) { message += " Diagnostic logging also failed: " + logError.Message; }
            ShowError(message);
            try { tray.ShowBalloonTip(5000, "Spools could not connect", message, Forms.ToolTipIcon.Warning); }
            catch (Exception balloon) { ShowError(message + " Notification also failed: " + balloon.Message); }
            RecoveryFailed(message);
        } finally {
            polling = false;
            // The poll timer starts even when startup failed, so the status keeps being retried;
            // only exit stops it.
            if (!exiting) timer.Start();
        }
        // Update checks begin only after the start attempt has ended, then repeat every 24 hours.
        if (!exiting && updateFeed is not null) {
            updateTimer.Start();
            // Kick update discovery after polling exits so a patient check cannot delay provider
            // diagnostics. The update loop keeps its own lifecycle and never emits overlap.
            await CheckUpdatesAsync();
        }
    }
}
