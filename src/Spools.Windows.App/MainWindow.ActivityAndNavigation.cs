/*
 * Turns a provider status snapshot into the Activity page's rows, switches the visible page when
 * navigation selection changes, and hides the traffic text when the title row is too narrow.
 * RenderActivity merges the status's own activity with entries derived from uploads, pending
 * changes, recovered files and drive proxies, then filters, orders and binds them. It compares
 * each render against the last one through a shared fingerprint string. NavigationChanged toggles
 * panels and action bars and then calls FitTitleRow, so the width check sees the action bar that
 * is now shown.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinRT.Interop;
using Windows.Graphics;

namespace Spools.Windows.App;

public sealed partial class MainWindow : Window
{
    void RenderActivity(ProviderStatus status)
    {
        ActivityConnectionText.Text = ConnectionWaitBar.Message;
        ActivityConnectionText.Visibility = ConnectionWaitBar.IsOpen
            ? Visibility.Visible : Visibility.Collapsed;
        // Derived entries below use a default time, which later sorts them ahead of timestamped
        // items in their category and shows them as "now".
        var activity = new List<Activity>(status.Activity);
        foreach (var upload in status.Uploads.Where(
            upload => upload.State is not ("completed" or "cancelled")))
        {
            // Quota pauses always count as problems; failed or paused uploads count only when not
            // mounted.
            var attention = upload.State == "quotaPaused" ||
                !upload.Mounted &&
                    upload.State is "failed" or "paused";
            // Example: 50 of 200 bytes gives "25%". The clamp keeps overshooting counts at 0–100,
            // and a zero total falls back to the state name.
            var percent = upload.TotalBytes > 0
                ? $"{Math.Clamp(100.0 * upload.UploadedBytes / upload.TotalBytes, 0, 100):N0}%"
                : upload.State;
            // Problem rows prefer the upload's error text; otherwise an upload waiting for a
            // connection reads "queued" instead of its progress.
            var stateText = attention
                ? upload.Error ?? upload.State
                : upload.WaitingForConnection
                    ? "queued"
                    : $"{upload.State} ({percent})";
            activity.Add(new Activity(
                default,
                $"{upload.DriveName}: {upload.Name} — {stateText}",
                attention ? "problems" : "transfers"));
        }
        // Each change that is paused, needs recovery or has a recovery error becomes a problem
        // row, preferring the recovery error, then the general error, then a fixed message.
        foreach (var change in status.Changes.Where(
            change => change.Paused || change.RecoveryRequired ||
                change.RecoveryError is not null))
            activity.Add(new Activity(
                default,
                $"{change.DriveName}: " +
                    $"{change.RecoveryError ?? change.Error ?? "Pending changes need attention."}",
                "problems"));
        // A null list of recovered files adds nothing.
        foreach (var recovered in status.RecoveredFiles ?? [])
            activity.Add(new Activity(
                default,
                $"{recovered.DriveName}: {recovered.Name} — saved in Unsent Changes" +
                    (recovered.Incomplete ? " (incomplete)" : ""),
                "transfers"));
        foreach (var drive in status.Drives.Where(drive => drive.Proxies is not null))
        {
            // The null-forgiving operator is backed by the filter above, which keeps only drives
            // with proxy data.
            if (drive.Proxies!.Pending > 0)
                activity.Add(new Activity(
                    default,
                    $"{drive.Drive.Name}: {drive.Proxies.Pending} proxies are being prepared.",
                    "transfers"));
            foreach (var failure in drive.Proxies.Failures)
                activity.Add(new Activity(
                    default,
                    $"{drive.Drive.Name}: proxy unavailable for {failure.Path}: {failure.Code}",
                    "problems"));
        }
        // A missing selection or an untagged item means the "all" filter.
        var filter = (ActivityFilter.SelectedItem as ComboBoxItem)?.Tag as string ?? "all";
        // Problems come first; within a category newer items lead, and default-time items map to
        // MaxValue so they sit at the top.
        var ordered = activity
            .Where(item => filter is "all" || item.Category == filter)
            .OrderBy(item => item.Category == "problems" ? 0 : 1)
            .ThenByDescending(item => item.Time == default ? DateTimeOffset.MaxValue : item.Time)
            .ToArray();
        // Sign-in state and Drive permissions are part of the fingerprint because RestoreEnabled
        // depends on them. Otherwise a change of either with identical rows would be skipped.
        var fingerprint = filter + status.SignedIn + JsonSerializer.Serialize(ordered) + JsonSerializer.Serialize(
            status.Drives.Select(drive => new { drive.Drive.Id, drive.Drive.Permission }));
        // Returning here leaves the bound rows and empty text untouched when nothing visible would
        // change.
        if (renderedActivity == fingerprint) return;
        renderedActivity = fingerprint;
        EmptyActivityText.Text = filter is "all" ? "No activity yet." : $"No {filter}.";
        EmptyActivityText.Visibility = ordered.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Restore buttons show on any restorable item but are enabled only when signed in and the
        // item's drive grants edit or manage permission.
        ActivityRows.ItemsSource = ordered.Select(item => new
        {
            Timestamp = item.Time == default ? "now" : item.Time.ToLocalTime().ToString("g"),
            item.Message,
            item.Restorable,
            RestoreVisibility = item.Restorable is null ? Visibility.Collapsed : Visibility.Visible,
            RestoreEnabled = item.Restorable is not null && status.SignedIn &&
                status.Drives.Any(drive => drive.Drive.Id == item.Restorable.DriveId &&
                    drive.Drive.Permission is "edit" or "manage")
        }).ToArray();
    }

    void TitleRowSizeChanged(object sender, SizeChangedEventArgs args) => FitTitleRow();

    /// <summary>
    /// A collapsed action bar measures as zero width, so on other pages the required width covers
    /// only title, busy ring and two column gaps. Example: 120 + 20 + 2·8 + 200 = 356 means traffic
    /// text needs a row at least 356 wide.
    /// </summary>
    void FitTitleRow()
    {
        // A row not yet laid out has no width to compare, so visibility is left as it is.
        if (TitleRow.ActualWidth <= 0) return;
        var unlimited = new global::Windows.Foundation.Size(double.PositiveInfinity,
            double.PositiveInfinity);
        TrafficText.Visibility = Visibility.Visible;
        PageTitle.Measure(unlimited);
        ActivityActions.Measure(unlimited);
        var required = PageTitle.DesiredSize.Width + BusyRing.Width +
            2 * TitleRow.ColumnSpacing + ActivityActions.DesiredSize.Width;
        TrafficText.Visibility = TitleRow.ActualWidth >= required
            ? Visibility.Visible : Visibility.Collapsed;
    }

    void NavigationChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        // Selection events arriving before initialized is set change nothing.
        if (!initialized) return;
        var tag = args.IsSettingsSelected
            ? "settings" : (args.SelectedItem as NavigationViewItem)?.Tag as string;
        PageScroll.Visibility = tag == "activity" ? Visibility.Collapsed : Visibility.Visible;
        DriveActions.Visibility = tag == "drives" ? Visibility.Visible : Visibility.Collapsed;
        ActivityActions.Visibility = tag == "activity" ? Visibility.Visible : Visibility.Collapsed;
        UploadsActions.Visibility = tag == "uploads" ? Visibility.Visible : Visibility.Collapsed;
        DrivesPanel.Visibility = tag == "drives" ? Visibility.Visible : Visibility.Collapsed;
        ActivityPanel.Visibility = tag == "activity" ? Visibility.Visible : Visibility.Collapsed;
        SettingsPanel.Visibility = tag == "settings" ? Visibility.Visible : Visibility.Collapsed;
        UploadsPanel.Visibility = tag == "uploads" ? Visibility.Visible : Visibility.Collapsed;
        PageTitle.Text = tag switch { "settings" => "Settings", "activity" => "Activity",
            "uploads" => "Uploads", _ => "Drives" };
        // Runs after the action bars change visibility, because their measured width decides
        // whether the traffic text fits.
        FitTitleRow();
    }

    /// <summary>
    /// Wraps the value in single quotes and doubles inner ones, so "it's" becomes 'it''s'.
    /// </summary>
    internal static string Quote(string value) => "'" + value.Replace("'", "''") + "'";

    /// <summary>
    /// Groups the controls that make up one upload card so they can be updated together.
    /// </summary>
    private sealed record UploadRow(
        Border Card,
        FontIcon Icon,
        TextBlock Title,
        TextBlock Detail,
        TextBlock Note,
        ProgressBar Progress,
        Button Retry,
        Button Cancel,
        Button Dismiss);
}
