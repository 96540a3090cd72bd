/*
 * Renders one provider status snapshot into the uploads page: a connection-wait banner, cards for
 * recovered files and pending Drive changes, and a card per upload sorted into attention, active
 * and finished sections. Drive-change cards are rebuilt all at once, and only when a JSON
 * signature of the changes and recovered files differs from the last one rendered. Upload cards
 * live in uploadRows keyed by upload id; they are created once, updated in place and moved between
 * panels as their state changes. Retry-time labels sit in changeRetryLabels so their text is
 * refreshed on every call, even when the change cards are not rebuilt.
 */
using Microsoft.UI.Xaml;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Spools.Windows.App;

/// <summary>Live upload table plus changes awaiting a Drive connection.</summary>
public sealed partial class MainWindow
{
    void RenderUploads(ProviderStatus status)
    {
        // Stored before any rendering, so the field holds this snapshot even when nothing below
        // changes.
        lastUploadStatus = status;
        // Example: two failed uploads plus paused changes with counts 3 and 1 give "2 uploads, 4
        // Drive changes", and the banner opens because 6 is above zero.
        var failed = status.Uploads.Count(u => u.State is "failed" or "quotaPaused");
        // A change counts here under the same test used for attention cards below, so the banner's
        // change total equals the sum of the attention change cards' counts.
        var retries = status.Changes.Where(c => c.Paused || c.RecoveryRequired || c.RecoveryError is not null).Sum(c => c.Count);
        ConnectionWaitBar.Message = $"Waiting for a connection: {failed} uploads, {retries} Drive changes. Retrying automatically.";
        SetBarOpen(ConnectionWaitBar, failed + retries > 0);
        var changes = status.Changes;
        // A null list is treated as empty, so the Length check and serialization below never see
        // null.
        var recovered = status.RecoveredFiles ?? [];
        // The button stays visible while any recovered file exists or any change has a recovery
        // copy.
        OpenUnsentButton.Visibility = recovered.Length == 0 && !changes.Any(c => c.RecoveryPath is not null) ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;
        // Any difference in these fields, including a new RetryAt, yields a different string and
        // forces a full rebuild of the change cards.
        var signature = JsonSerializer.Serialize(changes.Select(c => new
        {
            c.DriveId,
            c.DriveName,
            c.Count,
            c.Paused,
            c.RetryAt,
            c.Error,
            c.RecoveryPath,
            c.UnsentFiles,
            c.RecoveryError,
            c.RecoveryRequired,
            c.Recovering
        })) + JsonSerializer.Serialize(recovered);
        if (signature != renderedChanges)
        {
            renderedChanges = signature;
            AttentionChangeRows.Children.Clear();
            ActiveChangeRows.Children.Clear();
            // The labels belong to the cards just removed; clearing them also lets Add below
            // succeed, which needs each DriveId to appear only once per render.
            changeRetryLabels.Clear();
            foreach (var file in recovered)
            {
                var show = new Microsoft.UI.Xaml.Controls.Button { Content = "Show in Explorer" };
                var dismiss = new Microsoft.UI.Xaml.Controls.Button { Content = "Dismiss recovery" };
                // Each foreach iteration gets its own file variable, so every button acts on its
                // own recovered file.
                show.Click += (_, _) => OpenRecoveredFileFolder(file.Path);
                // The task is discarded, so the click returns at once and the helper reports its
                // own outcome.
                dismiss.Click += (_, _) => { _ = DismissRecoveredFileAsync(file.Id); };
                // Incomplete selects the message saying original bytes are missing.
                AttentionChangeRows.Children.Add(StatusCard("\uE7BA", "SystemFillColorCautionBrush", file.Name, file.DriveName + " · Saved in Unsent Changes",
                    file.Incomplete ? "The file was permanently deleted. Local edits are saved, but original bytes are missing; see the recovery details." : "The file was permanently deleted. Your local bytes are saved and will not be uploaded again.", show, dismiss));
            }
            foreach (var change in changes)
            {
                // Attention cards go to the attention panel with a caution icon; the others go to
                // the active panel.
                var attention = change.Paused || change.RecoveryRequired || change.RecoveryError is not null;
                var lines = new List<string>();
                // Detail lines appear in a fixed order: error, recovery-copy note, recovery
                // failure.
                if (change.Error is not null) lines.Add(change.Error);
                if (change.RecoveryPath is not null) lines.Add("Recovery copy saved in Unsent Changes.");
                if (change.RecoveryError is not null) lines.Add("Recovery failed: " + change.RecoveryError);
                var actions = new List<Microsoft.UI.Xaml.Controls.Button>();
                if (change.UnsentFiles > 0)
                {
                    // Shown only when unsent files exist, and disabled while a recovery is running
                    // so it cannot start twice.
                    var save = new Microsoft.UI.Xaml.Controls.Button { Content = change.Recovering ? "Processing recovery…" : "Save unsent changes", IsEnabled = !change.Recovering };
                    save.Click += (_, _) => { _ = RecoverChangeAsync(change.DriveId); };
                    Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(save, "Saves a local copy of files not yet uploaded. Disconnect the Drive first.");
                    actions.Add(save);
                }
                if (change.RecoveryPath is not null)
                {
                    var discard = new Microsoft.UI.Xaml.Controls.Button { Content = "Discard recovered changes", IsEnabled = !change.Recovering };
                    discard.Click += (_, _) => { _ = DismissRecoveryAsync(change.DriveId); };
                    actions.Add(discard);
                }
                // Resume is offered for paused changes and for changes with a scheduled retry
                // time.
                if (change.Paused || change.RetryAt is not null)
                {
                    var retry = new Microsoft.UI.Xaml.Controls.Button { Content = "Resume changes" };
                    retry.Click += (_, _) => { _ = RetryChangesAsync(change.DriveId); };
                    actions.Add(retry);
                }
                // Every change card offers the server-version action.
                var resolve = new Microsoft.UI.Xaml.Controls.Button { Content = "Use server version" };
                resolve.Click += (_, _) => { _ = ResolveChangesAsync(change.DriveId); };
                actions.Add(resolve);
                var card = StatusCard(attention ? "\uE7BA" : "\uE895", attention ? "SystemFillColorCautionBrush" : null, change.DriveName,
                    change.Count == 1 ? "1 pending Drive change" : $"{change.Count} pending Drive changes",
                    string.Join("\n", lines), actions.ToArray());
                // The label goes into the card's middle stack panel, Grid child 1 of the
                // StatusCard layout; its text is filled by the loop after the rebuild.
                if (change.RetryAt is { } retryAt)
                {
                    var label = new Microsoft.UI.Xaml.Controls.TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = Brush("TextFillColorSecondaryBrush") };
                    changeRetryLabels.Add(change.DriveId, label);
                    ((Microsoft.UI.Xaml.Controls.StackPanel)((Microsoft.UI.Xaml.Controls.Grid)card.Child).Children[1]).Children.Add(label);
                }
                (attention ? AttentionChangeRows : ActiveChangeRows).Children.Add(card);
            }
        }
        // Runs on every call, so labels show the latest RetryAt in local time using the general
        // date-time format.
        foreach (var change in changes.Where(c => c.RetryAt is not null))
        {
            if (changeRetryLabels.TryGetValue(change.DriveId, out var label))
                label.Text = $"Retrying automatically. Next attempt: {change.RetryAt!.Value.ToLocalTime():G}";
        }
        // ToArray snapshots the stale ids before the loop removes entries from uploadRows, which
        // the lazy Except is reading.
        foreach (var stale in uploadRows.Keys.Except(status.Uploads.Select(u => u.Id)).ToArray())
        {
            (uploadRows[stale].Card.Parent as Microsoft.UI.Xaml.Controls.Panel)?.Children.Remove(uploadRows[stale].Card);
            uploadRows.Remove(stale);
        }
        foreach (var upload in status.Uploads)
        {
            // A row is built the first time an upload id is seen; after that only its texts,
            // visibility and panel change.
            if (!uploadRows.TryGetValue(upload.Id, out var row))
            {
                var retry = new Microsoft.UI.Xaml.Controls.Button { Content = "Retry" };
                var cancel = new Microsoft.UI.Xaml.Controls.Button { Content = "Cancel" };
                var dismiss = new Microsoft.UI.Xaml.Controls.Button { Content = new Microsoft.UI.Xaml.Controls.FontIcon { Glyph = "\uE711", FontSize = 12 }, Padding = new(8) };
                Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(dismiss, "Dismiss");
                Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(dismiss, "Dismiss");
                // The handler keeps the upload object from the render that created this row, not
                // from later snapshots.
                retry.Click += async (_, _) =>
                {
                    // On success ExecuteAsync has rendered the reply's own status; on failure the
                    // error is shown and then everything is refreshed.
                    var result = await RetryUploadAsync(upload);
                    // A null result is treated as a failure, just like one carrying an Error.
                    if (result is { Error: null }) return;
                    await ShowErrorAsync("Couldn't retry upload", result?.Error ?? "Spools couldn't retry that upload.");
                    await RefreshAllAsync();
                };
                cancel.Click += async (_, _) =>
                {
                    var result = await CancelUploadAsync(upload.Id);
                    if (result is not { Error: null })
                    {
                        await ShowErrorAsync("Couldn't cancel upload", result?.Error ?? "Spools couldn't reach the remote upload.");
                        await RefreshAllAsync();
                    }
                };
                // Dismiss refreshes everything whatever the outcome.
                dismiss.Click += async (_, _) => { await DismissUploadAsync(upload.Id); await RefreshAllAsync(); };
                // Detail and note start empty and are filled in below on every render.
                var card = StatusCard("\uE898", null, upload.Name, "", "", retry, cancel, dismiss);
                var grid = (Microsoft.UI.Xaml.Controls.Grid)card.Child;
                var middle = (Microsoft.UI.Xaml.Controls.StackPanel)grid.Children[1];
                var progress = new Microsoft.UI.Xaml.Controls.ProgressBar { Minimum = 0, Maximum = 100, Margin = new(0, 6, 0, 2) };
                // Inserting at index 2 puts the bar between detail and note, which shifts the note
                // to index 3 as used in the row below.
                middle.Children.Insert(2, progress);
                row = new(card, (Microsoft.UI.Xaml.Controls.FontIcon)grid.Children[0], (Microsoft.UI.Xaml.Controls.TextBlock)middle.Children[0], (Microsoft.UI.Xaml.Controls.TextBlock)middle.Children[1], (Microsoft.UI.Xaml.Controls.TextBlock)middle.Children[3], progress, retry, cancel, dismiss);
                uploadRows.Add(upload.Id, row);
            }
            var finished = upload.State is "completed" or "cancelled";
            // The pattern binds as not mounted and (failed or paused); a mounted failed upload
            // stays in the active panel because its retry lives under its Drive changes.
            var attention = upload.State == "quotaPaused" || (!upload.Mounted && upload.State is "failed" or "paused");
            // Attention wins over finished, and finished wins over active.
            var target = attention ? AttentionUploadRows : finished ? FinishedUploadRows : ActiveUploadRows;
            // Cards are moved only when their panel changes, so rows keep their order; a new card
            // has no parent and is simply added.
            if (row.Card.Parent != target)
            {
                (row.Card.Parent as Microsoft.UI.Xaml.Controls.Panel)?.Children.Remove(row.Card);
                target.Children.Add(row.Card);
            }
            // Any state not listed, such as uploading or retrying, gets the accent upload icon.
            var (icon, color) = upload.State switch
            {
                "completed" => ("\uE73E", "SystemFillColorSuccessBrush"),
                "cancelled" => ("\uE711", "TextFillColorTertiaryBrush"),
                "quotaPaused" => ("\uE7BA", "SystemFillColorCriticalBrush"),
                "failed" or "paused" => ("\uE7BA", "SystemFillColorCautionBrush"),
                "queued" or "pending" => ("\uE823", "TextFillColorSecondaryBrush"),
                _ => ("\uE898", "AccentTextFillColorPrimaryBrush")
            };
            row.Icon.Glyph = icon;
            row.Icon.Foreground = Brush(color);
            // Example: drive "Work" and path "/a/b/" give "Work / a / b"; an empty path leaves
            // just the drive name.
            var destination = upload.DriveName + string.Concat(upload.DestinationPath.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(part => " / " + part));
            // Cancelling overrides the state text unless the upload has already finished; the
            // fallback shows uploaded of total bytes, adding "· Retrying" for that state.
            var progressLine = upload.Cancelling && !finished ? "Cancelling…" : upload.State switch
            {
                "completed" => "Uploaded · " + FormatSize(upload.TotalBytes),
                "cancelled" => "Cancelled",
                "quotaPaused" => "Storage full. Free up space or upgrade the plan, then retry.",
                "failed" => "Failed",
                "paused" => "Paused",
                "staging" => "Preparing…",
                "queued" or "pending" => upload.WaitingForConnection ? "Waiting for a connection" : "Waiting to upload",
                _ => $"{FormatSize(upload.UploadedBytes)} of {FormatSize(upload.TotalBytes)}" + (upload.State == "retrying" ? " · Retrying" : "")
            };
            // Example: 3 done of 7 items adds " · 3 of 7 files"; single-item uploads add nothing.
            var fileline = upload.TotalItems > 1 ? $" · {upload.CompletedItems} of {upload.TotalItems} files" : "";
            row.Detail.Text = $"{destination} · {progressLine}{fileline}";
            var noteLines = new List<string>();
            if (!finished && upload.TotalItems > 1 && upload.CurrentFile is { } currentFile) noteLines.Add(currentFile);
            // For quotaPaused the progress line already explains the problem, so the raw error is
            // left out.
            if (upload.Error is { } errorMessage && upload.State != "quotaPaused") noteLines.Add(errorMessage);
            if (upload.RetryAt is { } retryAt) noteLines.Add($"Retrying automatically at {retryAt.ToLocalTime():t}.");
            if (upload.Mounted && upload.State is "failed" or "paused" or "retrying")
                noteLines.Add("Saved through the Drive. Retry and recovery are under its pending Drive changes.");
            row.Note.Text = string.Join("\n", noteLines);
            // An empty note is collapsed so it leaves no blank gap in the card.
            row.Note.Visibility = noteLines.Count > 0 ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
            row.Progress.Visibility = finished || attention ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;
            // Waiting states, and uploads with zero total bytes, show an indeterminate bar; the
            // zero check also prevents division by zero, and 250 of 1000 bytes sets 25.
            row.Progress.IsIndeterminate = upload.State is "staging" or "queued" or "pending" || upload.TotalBytes == 0;
            row.Progress.Value = upload.TotalBytes == 0 ? 0 : Math.Clamp(100.0 * upload.UploadedBytes / upload.TotalBytes, 0, 100);
            // Retry appears for storage-full uploads and for unmounted failed, paused or retrying
            // ones, and is disabled while signed out.
            row.Retry.Visibility = upload.State == "quotaPaused" || (!upload.Mounted && upload.State is "failed" or "paused" or "retrying") ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
            row.Retry.Content = upload.Cancelling ? "Retry cancellation" : "Retry";
            row.Retry.IsEnabled = status.SignedIn;
            // Mounted uploads never show Cancel, nor do uploads already cancelling or finished.
            row.Cancel.Visibility = upload.Mounted || upload.Cancelling || finished ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;
            // Only unmounted finished uploads can be dismissed.
            row.Dismiss.Visibility = !upload.Mounted && finished ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        }
        ClearFinishedButton.Visibility = status.Uploads.Any(u => u.State is "completed" or "cancelled") ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        // Counts are read after all moves and rebuilds, so each section reflects the final panel
        // contents.
        AttentionSection.Visibility = AttentionChangeRows.Children.Count + AttentionUploadRows.Children.Count > 0 ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        ActiveSection.Visibility = ActiveChangeRows.Children.Count + ActiveUploadRows.Children.Count > 0 ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        FinishedSection.Visibility = FinishedUploadRows.Children.Count > 0 ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        EmptyUploads.Visibility = AttentionSection.Visibility == Microsoft.UI.Xaml.Visibility.Collapsed && ActiveSection.Visibility == Microsoft.UI.Xaml.Visibility.Collapsed && FinishedSection.Visibility == Microsoft.UI.Xaml.Visibility.Collapsed ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        // The first visible header gets no top margin and later ones get 12; with attention
        // hidden, the active header gets 0 and the finished header 12.
        var first = true;
        foreach (var pair in new[] { (AttentionSection, AttentionHeader), (ActiveSection, ActiveHeader), (FinishedSection, FinishedHeader) })
        {
            if (pair.Item1.Visibility == Microsoft.UI.Xaml.Visibility.Collapsed) continue;
            pair.Item2.Margin = new(0, first ? 0 : 12, 0, 4);
            first = false;
        }
    }
}
