/*
 * Asks the user how to handle an update that open Drive files are blocking: defer it until quit,
 * cancel, or wait. Waiting shows a cancellable dialog without awaiting it, then asks the provider
 * client once a second whether the update is still blocked. The loop stops when the files close,
 * the dialog closes or ten minutes pass. Polling errors are held until the dialog has closed, then
 * rethrown. Only a finished wait returns true.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using System.Diagnostics;
using System.Runtime.ExceptionServices;

namespace Spools.Windows.App;

public sealed partial class MainWindow : Window
{
    private async Task<bool> PromptOpenHandles(UpdateFeed.Downloaded installer)
    {
        Show();
        ContentDialog dialog = new() { XamlRoot = Content.XamlRoot, Title = "Drive files are still open", Content = "Close files on your Drives before installing. Spools can wait up to ten minutes, or keep the update ready until you quit.", PrimaryButtonText = "Wait for files", SecondaryButtonText = "Install when I quit", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Close };
        ContentDialogResult choice = await dialog.ShowAsync();
        if (choice == ContentDialogResult.Secondary)
        {
            // Keeps the installer for quit time and disables update checks.
            pendingInstaller = installer;
            CancelPendingUpdateButton.Visibility = Visibility.Visible;
            CheckUpdatesButton.IsEnabled = false;
            SetUpdateText($"Version {installer.Version} is ready to install when you quit Spools.");
            LogRecovery("update_install_deferred", new { version = installer.Version.ToString() });
            return false;
        }
        // Close or any other result drops the install and changes nothing.
        if (choice != ContentDialogResult.Primary) return false;
        ContentDialog waiting = new() { XamlRoot = Content.XamlRoot, Title = "Waiting for Drive files to close", Content = "Close files in other apps. Spools will keep your Drives connected for up to ten minutes.", CloseButtonText = "Cancel" };
        bool closed = false;
        // The loop reads this flag between awaits to see a cancel.
        waiting.Closing += (_, _) => closed = true;
        // Not awaited, so polling runs while the dialog is open.
        Task<ContentDialogResult> waitTask = waiting.ShowAsync().AsTask();
        long waitStarted = Stopwatch.GetTimestamp();
        LogRecovery("update_wait_started", new { version = installer.Version.ToString() });
        Exception? waitError = null;
        bool ready = false;
        try
        {
            while (!closed && Stopwatch.GetElapsedTime(waitStarted) < TimeSpan.FromMinutes(10))
            {
                await Task.Delay(TimeSpan.FromSeconds(1));
                // Checked after each await so a cancel mid-delay or mid-request is not overridden
                // by a reply.
                if (closed) break;
                using CancellationTokenSource cts = new(TimeSpan.FromSeconds(5));
                // Each check is bounded at five seconds.
                ProviderReply reply = await client.SendAsync(new ProviderCommand("checkUpdate"), cts.Token);
                if (closed) break;
                // Goes to the catch below, so the dialog is still closed first.
                if (reply.Error is not null) throw new IOException(reply.Error);
                if (!reply.UpdateBlocked)
                {
                    LogRecovery("update_wait_ready", new { elapsedSeconds = Stopwatch.GetElapsedTime(waitStarted).TotalSeconds });
                    ready = true;
                    break;
                }
            }
            if (!ready)
            {
                // closed tells a user cancel apart from the ten-minute expiry.
                SetUpdateText(closed ? "Update installation cancelled." : "Files are still open. Close them and try installing again.");
                LogRecovery(closed ? "update_wait_cancelled" : "update_wait_expired", new { elapsedSeconds = Stopwatch.GetElapsedTime(waitStarted).TotalSeconds });
            }
        }
        catch (Exception ex)
        {
            waitError = ex;
        }
        // The dialog closes before the method returns or rethrows, and Capture keeps the original
        // stack trace.
        waiting.Hide();
        await waitTask;
        if (waitError is not null) ExceptionDispatchInfo.Capture(waitError).Throw();
        return ready;
    }
}
