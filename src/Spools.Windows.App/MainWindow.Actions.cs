/*
 * These are the window's handlers for user actions and for status updates. Most actions become a
 * ProviderCommand sent through ExecuteAsync; the rest open Explorer or the browser, or show a
 * Windows Forms dialog owned by this window. Render takes each ProviderStatus, stores it in
 * lastStatus, sets the poll timer interval and fills in the visible sections, with RenderDrives
 * keeping one DriveRow per drive id from one render to the next. ExitAsync stops both timers,
 * waits for polling to end and asks the provider to stop (or stop for an update) before it
 * disposes anything and closes. If shutting down fails, it restarts the timers and shows the
 * window again.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Win32;
using System.Text.Json;
using Forms = System.Windows.Forms;
using WinRT.Interop;
using System.Runtime.InteropServices;

namespace Spools.Windows.App;

public sealed partial class MainWindow
{
    private async void SignInClicked(object sender, RoutedEventArgs args)
    {
        // A null reply, or one without an authorization URL, ends the handler without opening
        // anything.
        var reply = await ExecuteAsync(new ProviderCommand("signIn"));
        if (reply?.AuthorizationUrl is null) return;
        // UseShellExecute lets the shell open the URL in the default browser instead of running it
        // as a program.
        try { Process.Start(new ProcessStartInfo(reply.AuthorizationUrl) { UseShellExecute = true }); }
        catch (Exception e) { ShowError("Could not open your browser: " + e.Message); }
    }

    private async void RefreshClicked(object sender, RoutedEventArgs args)
        => await ExecuteAsync(new ProviderCommand("refresh"));

    private async void SignOutClicked(object sender, RoutedEventArgs args)
        => await ExecuteAsync(new ProviderCommand("signOut"));

    private async void ClearCacheClicked(object sender, RoutedEventArgs args)
        => await ExecuteAsync(new ProviderCommand("clearCache"));

    private void CacheLimitChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        // NumberBox reports NaN when its text is cleared, so only finite values are passed to the
        // slider.
        if (CacheSlider is not null && double.IsFinite(args.NewValue))
            CacheSlider.Value = args.NewValue;
    }

    private void CacheSliderChanged(object sender, RangeBaseValueChangedEventArgs args)
    {
        // The inequality check stops the two change handlers from echoing the same value back and
        // forth.
        if (CacheLimit is not null && CacheLimit.Value != args.NewValue)
            CacheLimit.Value = args.NewValue;
    }

    private async void SaveCacheClicked(object sender, RoutedEventArgs args)
    {
        // Rejects NaN, infinity and values outside 1–200 before anything is sent.
        if (!double.IsFinite(CacheLimit.Value) || CacheLimit.Value is < 1 or > 200)
        {
            ShowError("Choose a cache limit from 1 to 200 GB.");
            return;
        }
        // Uses decimal gigabytes, so 2.5 becomes 2,500,000,000 bytes, and the cast drops any
        // fraction of a byte.
        await ExecuteAsync(new ProviderCommand("cacheLimit", CacheBytes: (long)(CacheLimit.Value * 1_000_000_000)));
    }

    private async void ExportDiagnosticsClicked(object sender, RoutedEventArgs args)
    {
        if (sender is not Button button) return;
        // Disabling the button prevents a second export while the dialog or the save is running;
        // the finally block re-enables it after a cancel or an error too.
        button.IsEnabled = false;
        try
        {
            // Yielding makes the rest of the handler run in a later dispatcher callback instead of
            // inside the click event.
            await Task.Yield();
            using var picker = new Forms.SaveFileDialog
            {
                FileName = "Spools Diagnostics.jsonl",
                Filter = "Diagnostic log (*.jsonl)|*.jsonl",
                DefaultExt = "jsonl",
                AddExtension = true,
                Title = "Export Spools diagnostics",
                OverwritePrompt = true,
            };
            // DialogOwner wraps this window's handle so the Forms dialog is modal to it; a cancel
            // returns early, and finally still re-enables the button.
            if (picker.ShowDialog(new DialogOwner(WindowNative.GetWindowHandle(this))) != Forms.DialogResult.OK) return;
            // The save runs on the thread pool so the UI thread is not blocked, and its exceptions
            // surface through the await into the catch below.
            await Task.Run(() => DiagnosticExport.Save(configuration, picker.FileName));
        }
        catch (Exception e) { ShowError("Could not export diagnostics: " + e.Message); }
        finally { button.IsEnabled = true; }
    }

    private async void UploadFilesClicked(object sender, RoutedEventArgs args)
    {
        await Task.Yield();
        using var picker = new Forms.OpenFileDialog { Multiselect = true, Title = "Upload files" };
        // All chosen files go to UploadAsync as one array, which then uploads them in order.
        if (picker.ShowDialog(new DialogOwner(WindowNative.GetWindowHandle(this))) == Forms.DialogResult.OK) await UploadAsync(picker.FileNames);
    }

    private async void UploadFolderClicked(object sender, RoutedEventArgs args)
    {
        await Task.Yield();
        using var picker = new Forms.FolderBrowserDialog { Description = "Upload folder" };
        // The chosen folder is passed as a single path.
        if (picker.ShowDialog(new DialogOwner(WindowNative.GetWindowHandle(this))) == Forms.DialogResult.OK) await UploadAsync([picker.SelectedPath]);
    }

    // Asks for a Drive that allows uploads and for its top level or one of the folders the provider
    // lists for it, then sends one upload per path, stopping at the first that fails.
    private async Task UploadAsync(string[] paths)
    {
        // Keeps only Drives with edit or manage permission; with no status yet, the array is empty
        // and the error below is shown.
        var drives = lastStatus?.Drives.Select(drive => drive.Drive).Where(drive => drive.Permission is "edit" or "manage").ToArray() ?? [];
        if (drives.Length == 0) { ShowError("No Drive allows uploads."); return; }
        // The combo box items are the drive names in the same order as drives, so SelectedIndex
        // indexes straight back into drives.
        var driveBox = new ComboBox { Header = "Drive", ItemsSource = drives.Select(drive => drive.Name).ToArray(), SelectedIndex = 0, MinWidth = 280 };
        var folderBox = new ComboBox { Header = "Folder", MinWidth = 280 };
        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(driveBox);
        panel.Children.Add(folderBox);
        ContentDialog dialog = new() { XamlRoot = Content.XamlRoot, Title = "Upload to a Drive", Content = panel, PrimaryButtonText = "Upload", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Primary };
        // folders is kept in the same order as folderBox's items, so SelectedIndex maps back to a
        // destination.
        UploadDestination?[] folders = [];
        // The folders are read again for each Drive chosen; Upload waits until they are listed.
        async Task ListFoldersAsync()
        {
            // Both controls stay disabled while a listing runs, so the Drive cannot change and
            // Upload cannot be pressed against a stale folder list.
            dialog.IsPrimaryButtonEnabled = driveBox.IsEnabled = false;
            var reply = await ExecuteAsync(new ProviderCommand("uploadDestinations", drives[driveBox.SelectedIndex].Id));
            // The leading null is the "Top level" entry; a failed or empty reply leaves top level
            // as the only choice.
            folders = [null, .. reply?.UploadDestinations ?? []];
            folderBox.ItemsSource = folders.Select(folder => folder?.Name ?? "Top level").ToArray();
            folderBox.SelectedIndex = 0;
            dialog.IsPrimaryButtonEnabled = driveBox.IsEnabled = true;
        }
        // SelectedIndex was already set in the initializer, so this handler fires only for later
        // changes; the first listing is started by hand below.
        driveBox.SelectionChanged += async (_, _) => await ListFoldersAsync();
        // The first listing is not awaited, so the dialog opens while it runs.
        _ = ListFoldersAsync();
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        var driveId = drives[driveBox.SelectedIndex].Id;
        // A top-level choice gives a null parent id.
        var parentId = folders[folderBox.SelectedIndex]?.Id;
        // Stops at the first null or failed reply; uploads already sent are left in place.
        foreach (var path in paths)
            if ((await ExecuteAsync(new ProviderCommand("upload", driveId, SourcePath: path, ParentId: parentId))) is not { Error: null }) return;
    }

    private void LogsClicked(object sender, RoutedEventArgs args)
    {
        try
        {
            // Creating the folder first means Explorer always has a directory to open; it does
            // nothing when the folder already exists.
            Directory.CreateDirectory(configuration.DataDirectory);
            Process.Start(new ProcessStartInfo("explorer.exe", configuration.DataDirectory) { UseShellExecute = true });
        }
        catch (Exception e) { ShowError(e.Message); }
    }

    private void OpenUnsentClicked(object sender, RoutedEventArgs args)
    {
        try
        {
            // Unsent changes live in a fixed subfolder of the data directory.
            var folder = Path.Combine(configuration.DataDirectory, "Unsent Changes");
            Directory.CreateDirectory(folder);
            Process.Start(new ProcessStartInfo("explorer.exe", folder) { UseShellExecute = true });
        }
        catch (Exception e) { ShowError("Could not open unsent changes: " + e.Message); }
    }

    private async void ClearFinishedClicked(object sender, RoutedEventArgs args)
    {
        if (lastUploadStatus is null) return;
        // ToArray takes a snapshot, so status updates that arrive during the dismiss commands
        // cannot change the list mid-loop; only unmounted uploads that are completed or cancelled
        // are dismissed.
        foreach (var upload in lastUploadStatus.Uploads.Where(upload => !upload.Mounted && upload.State is "completed" or "cancelled").ToArray())
            if ((await ExecuteAsync(new ProviderCommand("dismissUpload", UploadId: upload.Id))) is not { Error: null }) return;
    }

    private async void ExitClicked(object sender, RoutedEventArgs args) => await ExitAsync();

    private async Task ExitAsync(UpdateFeed.Downloaded? installer = null)
    {
        // Guards against re-entry while a command is busy or an exit is already under way.
        if (busy || exiting) return;
        // Falls back to a pending installer, so a plain Exit still installs an update that was
        // already downloaded.
        installer ??= pendingInstaller;
        exiting = true;
        // Stopping both timers and waiting for any poll to finish keeps status requests from
        // overlapping the stop command.
        timer.Stop();
        updateTimer.Stop();
        while (polling) await Task.Delay(50);
        try
        {
            // The pattern is also true when providerProcess is null, so the stop command is still
            // sent once and the loop then ends through break.
            while (providerProcess is not { HasExited: true })
            {
                ProviderReply? reply = null;
                try
                {
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                    // Each stop attempt waits at most 15 seconds.
                    reply = await client.SendAsync(new ProviderCommand(installer is null ? "stop" : "stopForUpdate"), timeout.Token, true);
                }
                catch (Exception stopError) when (stopError is TimeoutException or IOException or OperationCanceledException)
                {
                    // When stop times out or fails, the provider's lock file is opened with no
                    // sharing. If the provider still holds it, this throws and the outer catch
                    // abandons the exit; otherwise reply stays null and the loop ends.
                    if (Directory.Exists(configuration.DataDirectory))
                        using (new FileStream(Path.Combine(configuration.DataDirectory, "provider.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) { }
                }
                // If the update is blocked and PromptOpenHandles returns true, the stop is sent
                // again.
                if (installer is not null && reply?.UpdateBlocked == true && await PromptOpenHandles(installer)) continue;
                // If the update is still blocked, the exit is undone and the app keeps running
                // with its timers restarted.
                if (installer is not null && reply?.UpdateBlocked == true) { exiting = false; timer.Start(); if (updateFeed is not null) updateTimer.Start(); return; }
                // A provider error becomes an IOException, so the outer catch restores the running
                // state.
                if (reply?.Error != null) throw new IOException(reply.Error);
                break;
            }
            if (installer is not null)
            {
                if (providerProcess is not null)
                {
                    // Waits up to 20 seconds for the provider to exit; if the wait runs out, the
                    // exception goes to the outer catch and the installer is not started.
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                    await providerProcess.WaitForExitAsync(timeout.Token);
                }
                // The installer is handed off only after the provider has stopped.
                await UpdateHandoff.StartAsync(installer, Environment.ProcessPath!, configurationPath, Path.Combine(configuration.DataDirectory, "update-result.json"));
                LogRecovery("update_install_handoff", new { version = installer.Version.ToString() });
            }
        }
        catch (Exception e)
        {
            // Restores everything that was stopped above, so the app stays usable after a failed
            // exit.
            exiting = false;
            timer.Start();
            if (updateFeed is not null) updateTimer.Start();
            ShowError("Could not finish shutting down for exit or installation: " + e.Message);
            Show();
            return;
        }
        // Reached only after a successful stop or update handoff; resources are released before
        // the window closes and the app exits.
        providerProcess?.Dispose();
        updateLifetime.Cancel();
        crashReporting.Dispose();
        updateFeed?.Dispose();
        tray.Visible = false;
        tray.Dispose();
        closingWindow = true;
        Close();
        Application.Current.Exit();
    }

    private void Render(ProviderStatus status)
    {
        lastStatus = status;
        // Drives that are connecting, disconnecting or busy with the proxy switch polling to 250
        // ms; otherwise it polls every 2 seconds.
        var active = status.Drives.Any(drive => drive.State is "connecting" or "disconnecting" || drive.ProxyBusy);
        var desired = TimeSpan.FromMilliseconds(active ? 250 : 2_000);
        if (timer.Interval != desired) timer.Interval = desired;
        RenderUploads(status);
        // The box is only updated when the provider's limit changes, so an unsaved edit is not
        // overwritten on every poll. For example, 50,000,000,000 bytes shows as 50, and a limit of
        // 0 shows as 1.
        if (observedCacheLimit != status.CacheLimitBytes)
        {
            observedCacheLimit = status.CacheLimitBytes;
            CacheLimit.Value = Math.Max(1, status.CacheLimitBytes / 1e9);
        }
        ConnectingState.Visibility = Visibility.Collapsed;
        StorageSection.Visibility = status.SignedIn ? Visibility.Visible : Visibility.Collapsed;
        SignInCard.Visibility = status.SignedIn ? Visibility.Collapsed : Visibility.Visible;
        SignInButton.Visibility = status.SigningIn ? Visibility.Collapsed : Visibility.Visible;
        SigningInState.Visibility = status.SigningIn ? Visibility.Visible : Visibility.Collapsed;
        CancelSignInButton.Visibility = SigningInState.Visibility;
        SignOutButton.Visibility = status.SignedIn ? Visibility.Visible : Visibility.Collapsed;
        RefreshButton.Visibility = status.SignedIn ? Visibility.Visible : Visibility.Collapsed;
        var changes = status.Changes.Sum(change => change.Count);
        // Counts unmounted uploads that are still in progress.
        var activeUploads = status.Uploads.Count(upload => !upload.Mounted && upload.State is not "completed" and not "cancelled");
        // The pending note shows only when signed out and something is waiting to be resumed.
        PendingSignInText.Visibility = status.SignedIn || (changes <= 0 && activeUploads <= 0)
            ? Visibility.Collapsed : Visibility.Visible;
        PendingSignInText.Text = $"Saved on this PC: {changes} Drive {(changes == 1 ? "change" : "changes")} and {activeUploads} {(activeUploads == 1 ? "upload" : "uploads")}. Sign in to resume them in Uploads.";
        AccountText.Visibility = status.SignedIn && status.Drives.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        AccountText.Text = "No Drives available.";
        RenderPlan(status);
        if (status.Error != null) ShowStatusError(status);
        else SetBarOpen(ErrorBar, false);
        // For example, 1,234,000,000 bytes of a 50,000,000,000-byte limit reads "1.23 GB of 50 GB
        // used".
        CacheText.Text = $"{status.CacheBytes / 1e9:N2} GB of {status.CacheLimitBytes / 1e9:N0} GB used";
        // Uses decimal units, so 2,500,000 bytes reads "2.5 MB".
        TrafficText.Text = status.DownloadedBytes switch
        {
            >= 1_000_000_000 => $"{status.DownloadedBytes / 1e9:N1} GB",
            >= 1_000_000 => $"{status.DownloadedBytes / 1e6:N1} MB",
            >= 1_000 => $"{status.DownloadedBytes / 1_000d:N1} KB",
            _ => $"{status.DownloadedBytes:N0} B",
        } + " downloaded this session";
        FitTitleRow();
        RenderActivity(status);
        RenderDrives(status);
    }

    private void RenderDrives(ProviderStatus status)
    {
        // Drops rows whose Drive is gone; the ToArray snapshot avoids changing the dictionary
        // while its keys are enumerated.
        foreach (var id in driveRows.Keys.Where(id => status.Drives.All(row => row.Drive.Id != id)).ToArray())
            driveRows.Remove(id);
        var rows = new List<UIElement>();
        foreach (var drive in status.Drives)
        {
            // Rows are reused by drive id, so each card object survives across renders.
            if (!driveRows.TryGetValue(drive.Drive.Id, out var row))
                driveRows.Add(drive.Drive.Id, row = new DriveRow(this, drive.Drive.Id));
            row.Update(drive, proxiesEnabled, !providerUnavailable);
            rows.Add(row.Card);
        }
        // Skips rebuilding the panel when the cards and their order are unchanged.
        if (DriveRows.Children.SequenceEqual(rows)) return;
        DriveRows.Children.Clear();
        foreach (var row in rows) DriveRows.Children.Add(row);
    }

    private void ActivityFilterChanged(object sender, SelectionChangedEventArgs args)
    {
        // Ignored until the window is initialized and an upload status exists.
        if (initialized && lastUploadStatus is not null) RenderActivity(lastUploadStatus);
    }

    private async void RestoreActivityClicked(object sender, RoutedEventArgs args)
    {
        // The button's Tag carries the node to restore.
        if (sender is Button { Tag: StorageNode node })
            _ = await ExecuteAsync(new ProviderCommand("restore", DriveId: node.DriveId, NodeId: node.Id));
    }

    /// <summary>
    /// Builds a three-column row with the icon, then the text, then the actions. A null brush keeps
    /// the default icon color, and an empty note is collapsed.
    /// </summary>
    private static Border StatusCard(string glyph, string? brush, string title, string detail,
        string note, params Button[] actions)
    {
        var contentGrid = new Grid { ColumnSpacing = 16 };
        contentGrid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        contentGrid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        contentGrid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var icon = new FontIcon { Glyph = glyph, FontSize = 20, VerticalAlignment = VerticalAlignment.Center };
        if (brush is not null) icon.Foreground = Brush(brush);
        contentGrid.Children.Add(icon);
        var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        var titleText = new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        // The tooltip shows the full title when it is trimmed with an ellipsis.
        ToolTipService.SetToolTip(titleText, title);
        text.Children.Add(titleText);
        text.Children.Add(new TextBlock { Text = detail, FontSize = 12, TextWrapping = TextWrapping.Wrap,
            Foreground = Brush("TextFillColorSecondaryBrush") });
        text.Children.Add(new TextBlock { Text = note, FontSize = 12, TextWrapping = TextWrapping.Wrap,
            Visibility = note.Length > 0 ? Visibility.Visible : Visibility.Collapsed });
        Grid.SetColumn(text, 1);
        contentGrid.Children.Add(text);
        var commands = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        foreach (var action in actions) commands.Children.Add(action);
        Grid.SetColumn(commands, 2);
        contentGrid.Children.Add(commands);
        return new Border { Child = contentGrid, Style = (Style)Application.Current.Resources["RowStyle"] };
    }

    private static Brush Brush(string key)
        => (Brush)Application.Current.Resources[key];

    /// <summary>
    /// Uses binary units, unlike Render's decimal ones: 1,572,864 bytes reads "1.5 MB", and
    /// kilobytes show no decimals.
    /// </summary>
    private static string FormatSize(long bytes) => bytes switch
    {
        >= 1_073_741_824 => $"{bytes / 1_073_741_824d:N1} GB",
        >= 1_048_576 => $"{bytes / 1_048_576d:N1} MB",
        >= 1_024 => $"{bytes / 1_024d:N0} KB",
        _ => $"{bytes:N0} bytes",
    };

    /// <summary>
    /// Adapts a native window handle to the owner interface that Windows Forms dialogs accept.
    /// </summary>
    private sealed class DialogOwner(nint handle) : Forms.IWin32Window
    {
        public nint Handle { get; } = handle;
    }
}
