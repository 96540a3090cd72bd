/*
 * Wires window actions to provider commands: recovery, retry, discard and upload handlers each
 * build a ProviderCommand and pass it to ExecuteAsync, and the two Drive-wide discards first ask
 * for confirmation in a ContentDialog. The update installer checks the shared busy,
 * checkingUpdates, downloadingUpdate and exiting flags, confirms, then downloads and verifies the
 * update before calling ExitAsync with it. ActivityRowProjection turns Activity items into display
 * rows, using the current ProviderStatus to decide whether restore is offered.
 */
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;

namespace Spools.Windows.App;

public sealed partial class MainWindow
{
    private async Task RecoverChangeAsync(string driveId) => await ExecuteAsync(new ProviderCommand("exportUnsent", driveId, null, null, null, null, null));

    private async Task DismissRecoveryAsync(string driveId)
    {
        ContentDialog dialog = new() { Title = "Discard recovered changes?", Content = "All pending changes for this Drive will be removed after verifying the saved recovery copy. Incomplete files still need their missing original bytes. " + "Recovery copies and changes already saved on the server remain. Unfinished server uploads will be cancelled when access is available.", PrimaryButtonText = "Discard now", CloseButtonText = "Keep changes", XamlRoot = Content.XamlRoot };
        // Only the primary button sends discardRecovered; Keep changes or any other close sends
        // nothing, and the reply is dropped.
        if (await dialog.ShowAsync() == Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary) _ = await ExecuteAsync(new ProviderCommand("discardRecovered", driveId, null, null, null, null, null));
    }

    private async Task RetryChangesAsync(string driveId) => await ExecuteAsync(new ProviderCommand("retryChanges", driveId, null, null, null, null, null));

    private async Task ResolveChangesAsync(string driveId)
    {
        ContentDialog dialog = new() { Title = "Discard pending Drive changes?", Content = "Pending folder creations, renames, moves and deletions for this Drive will be discarded. Changes already saved on the server remain. This action is unavailable while unsent file contents remain.", PrimaryButtonText = "Use server version", CloseButtonText = "Keep changes", XamlRoot = Content.XamlRoot };
        // As with the recovery discard, useServerVersion is sent only when the primary button was
        // chosen.
        if (await dialog.ShowAsync() == Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary) await ExecuteAsync(new ProviderCommand("useServerVersion", driveId, null, null, null, null, null));
    }

    /// <summary>
    /// Only UploadId is passed by name, so the other ProviderCommand parameters are left at their
    /// defaults; this dismissal asks for no confirmation.
    /// </summary>
    private async Task DismissRecoveredFileAsync(string id) => await ExecuteAsync(new ProviderCommand("dismissRecovered", UploadId: id));

    private void OpenRecoveredFileFolder(string path)
    {
        // The /select switch makes Explorer open the containing folder with the file highlighted,
        // and the path is quoted so spaces stay part of it; a failed start is shown to the user
        // instead of being thrown.
        try { Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true }); }
        catch (Exception e) { ShowError("Could not open the recovered file's folder: " + e.Message); }
    }
    private async void InstallUpdateClicked(object sender, RoutedEventArgs e)
    {
        // Clicks are ignored while an update check, download or other action is running, or while
        // the window exits; if an installer was already downloaded, the click goes straight to
        // ExitAsync with no second dialog.
        if (updateFeed is null || checkingUpdates || downloadingUpdate || busy || exiting) return; if (pendingInstaller is not null) { await ExitAsync(pendingInstaller); return; }
        ContentDialog dialog = new() { XamlRoot = Content.XamlRoot, Title = "Install the update?", Content = "Spools will download the update, disconnect your Drives, and reopen. Pending uploads stay on this PC and resume afterward. Close files on your Drives before continuing.", PrimaryButtonText = "Install update", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Close };
        // busy blocks other actions only while the dialog is open; exiting is checked again
        // because the window may start exiting while the dialog waits.
        busy = true;
        try { if (await dialog.ShowAsync() is not ContentDialogResult.Primary || exiting) return; }
        finally { busy = false; }
        // Focus moves to the settings item before the update buttons are disabled, so it does not
        // stay on a disabled button.
        downloadingUpdate = true; ((Control)Navigation.SettingsItem).Focus(FocusState.Programmatic); InstallUpdateButton.IsEnabled = false; CheckUpdatesButton.IsEnabled = false; SetUpdateText("Downloading and verifying the update…");
        // The linked token ends the download when updateLifetime is cancelled or after 15 minutes.
        // busy is checked again after the download because another action may have started
        // meanwhile; the thrown error reaches the catch below, which shows its message and keeps
        // the app open.
        try { using var operation = CancellationTokenSource.CreateLinkedTokenSource(updateLifetime.Token); operation.CancelAfter(TimeSpan.FromMinutes(15)); var downloaded = await updateFeed.DownloadAsync(Path.Combine(configuration.DataDirectory, "updates"), operation.Token); LogRecovery("update_download_verified", new { version = downloaded.Version.ToString() }); if (busy) throw new IOException("Finish the current action, then try installing the update again."); await ExitAsync(downloaded); }
        catch (Exception error) { SetUpdateText("Could not install the update: " + error.Message); LogRecovery("update_install_failed", new { errorType = error.GetType().Name }); }
        finally { downloadingUpdate = false; if (!exiting) { InstallUpdateButton.IsEnabled = true; CheckUpdatesButton.IsEnabled = pendingInstaller is null; } }
    }

    private Task<ProviderReply?> RetryUploadAsync(UploadStatus upload) => ExecuteAsync(new ProviderCommand(upload.Mounted ? "retryMountedUpload" : "retryUpload", null, null, null, upload.Id, null, null));
    private Task<ProviderReply?> CancelUploadAsync(string id) => ExecuteAsync(new ProviderCommand("cancelUpload", null, null, null, id, null, null));
    private Task<ProviderReply?> DismissUploadAsync(string id) => ExecuteAsync(new ProviderCommand("dismissUpload", null, null, null, id, null, null));

    /// <summary>
    /// Records that a ContentDialog has begun closing: OnDialogClosing fits the Closing event and
    /// sets closed, which nothing here resets.
    /// </summary>
    private sealed class DialogClosedFlag
    {
        public bool closed;
        internal void OnDialogClosing(ContentDialog sender, ContentDialogClosingEventArgs args) => closed = true;
    }

    private sealed class ActivityRowProjection
    {
        public string filter;
        public ProviderStatus status;

        /// <summary>
        /// The filter "all" lets every item through; any other value needs an exact match with the
        /// item's category.
        /// </summary>
        internal bool MatchesFilter(Activity item) => filter == "all" || item.Category == filter;

        internal object ToRow(Activity item)
        {
            // A default timestamp is shown as "now". Restore is enabled only when the user is
            // signed in and a Drive with the node's DriveId has edit or manage permission; for
            // example, a view-only Drive shows the button but leaves it disabled.
            var node = item.Restorable; return new { Timestamp = item.Time == default ? "now" : item.Time.ToLocalTime().ToString("g"), item.Message, item.Restorable, RestoreVisibility = item.Restorable is null ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible, RestoreEnabled = node is not null && status.SignedIn && status.Drives.Any(drive => drive.Drive.Id == node.DriveId && drive.Drive.Permission is "edit" or "manage") };
        }
    }
}
