/*
 * Builds and refreshes one drive's card in the main window: its name, status line, error line,
 * proxy details, and a row of controls (busy ring, Open, Proxies menu, connection toggle). The
 * constructor lays out a three-column grid once and wires handlers that either open File Explorer
 * on a mount point or send a named request through the window's RequestDriveAsync with this row's
 * drive id. Update is called with each new DriveStatus and rewrites text and visibility from it.
 * It also stores that status in a field the handlers read at click time. The updating flag keeps
 * the toggle's own Toggled handler from sending a request when Update moves the toggle itself.
 */
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Sentry;
using System.Text.Json;
using System.Threading.Channels;
using Windows.Foundation;
using Windows.Storage.AccessCache;
using Windows.Storage.Pickers;
using WinForms = System.Windows.Forms;

namespace Spools.Windows.App;

public sealed partial class MainWindow : Window
{
    private sealed class DriveRow
    {
        private readonly MainWindow window;
        private readonly string driveId;
        private readonly TextBlock name = new()
        {
            FontSize = 14,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };
        private readonly TextBlock state = new() { FontSize = 12 };
        private readonly TextBlock problem = new()
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap
        };
        private readonly StackPanel proxyDetails = new() { Spacing = 3 };
        private readonly Button open = new() { Content = "Open" };
        private readonly DropDownButton proxies = new() { Content = "Proxies" };
        private readonly MenuFlyoutItem connectProxies = new();
        private readonly MenuFlyoutItem openProxies = new() { Text = "Open proxies" };
        private readonly ProgressRing busy = new() { IsActive = true, Width = 20, Height = 20 };
        private readonly ToggleSwitch toggle = new() { OnContent = "", OffContent = "", MinWidth = 0 };
        /// <summary>
        /// Null until the first Update call. Until then, Open and Open proxies pass null to Explore
        /// and do nothing, and the proxy connect handler skips its request.
        /// </summary>
        private DriveStatus? current;
        /// <summary>
        /// True only while Update sets the toggle, so the Toggled handler can tell code-driven
        /// changes from user clicks.
        /// </summary>
        private bool updating;

        public Border Card { get; }

        public DriveRow(MainWindow window, string driveId)
        {
            this.window = window;
            this.driveId = driveId;
            state.Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"];
            problem.Foreground = (Brush)Application.Current.Resources["SystemFillColorCriticalBrush"];

            var grid = new Grid { ColumnSpacing = 14 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // No column is set, so the icon takes the grid's default first column.
            grid.Children.Add(new FontIcon { Glyph = "\uEDA2", FontSize = 24, VerticalAlignment = VerticalAlignment.Top });

            var text = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Top };
            text.Children.Add(name);
            text.Children.Add(state);
            text.Children.Add(problem);
            text.Children.Add(proxyDetails);
            Grid.SetColumn(text, 1);
            grid.Children.Add(text);

            var controls = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Top };
            Grid.SetColumn(controls, 2);
            ToolTipService.SetToolTip(open, "Open in File Explorer");
            // The lambda reads current when clicked, so it always uses the mount point from the
            // latest Update.
            open.Click += (_, _) => Explore(current?.MountPoint);

            var flyout = new MenuFlyout();
            flyout.Items.Add(connectProxies);
            flyout.Items.Add(openProxies);
            proxies.Flyout = flyout;
            connectProxies.Click += async (_, _) =>
            {
                if (current is not null)
                {
                    // mountProxies is sent only when there is no proxy mount and no reconnect
                    // pending. Otherwise unmountProxies is sent, which both disconnects and
                    // cancels a reconnect. This matches the menu text chosen in Update.
                    await window.RequestDriveAsync(driveId, current.ProxyMountPoint is null && !current.ProxyReconnecting ? "mountProxies" : "unmountProxies");
                }
            };
            openProxies.Click += (_, _) => Explore(current?.ProxyMountPoint);
            AutomationProperties.SetAutomationId(toggle, "DriveConnection");
            toggle.Toggled += async (_, _) =>
            {
                if (!updating)
                {
                    // Skipped while Update is setting IsOn. Without this, every status refresh
                    // that flips the toggle would send a mount or unmount request back.
                    await window.RequestDriveAsync(driveId, toggle.IsOn ? "mount" : "unmount");
                }
            };
            controls.Children.Add(busy);
            controls.Children.Add(open);
            controls.Children.Add(proxies);
            controls.Children.Add(toggle);
            grid.Children.Add(controls);

            Card = new Border { Child = grid, Style = (Style)Application.Current.Resources["DriveCardStyle"] };
        }

        /// <summary>
        /// A null path returns silently. Launch failures are shown through the window's ShowError
        /// instead of propagating out of the click handler.
        /// </summary>
        private void Explore(string? path)
        {
            if (path is null)
            {
                return;
            }
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", path)
                {
                    UseShellExecute = true
                });
            }
            catch (Exception failure)
            {
                window.ShowError(failure.Message);
            }
        }

        public void Update(DriveStatus row, bool proxiesEnabled, bool available)
        {
            current = row;
            name.Text = row.Drive.Name;
            // Offline changes the text in two cases only: it adds a suffix to "connected", and it
            // is used for states not matched above. For example, with State "connected",
            // MountPoint "X:\" and Offline true, the text is "Connected (X:\) · Offline, cached
            // files only".
            state.Text = row.State switch
            {
                "connecting" => "Connecting…",
                "disconnecting" => "Disconnecting…",
                "connected" => $"Connected ({row.MountPoint}){(row.Offline ? " · Offline, cached files only" : "")}",
                "waiting" => "Waiting to reconnect",
                _ when row.Offline => "Offline · saved metadata",
                _ => "Not connected"
            };
            // The error line collapses when there is no error, so it takes no space in the card.
            problem.Text = row.Error ?? "";
            problem.Visibility = row.Error is null ? Visibility.Collapsed : Visibility.Visible;
            busy.Visibility = row.State is "connecting" or "disconnecting" || row.ProxyBusy ? Visibility.Visible : Visibility.Collapsed;
            open.Visibility = row.MountPoint is null ? Visibility.Collapsed : Visibility.Visible;
            // Proxy controls stay visible while a proxy mount exists or a reconnect is pending,
            // even if proxiesEnabled is false. This lets the user still disconnect or cancel.
            var showProxyControls = proxiesEnabled || row.ProxyMountPoint is not null || row.ProxyReconnecting;
            // The Proxies menu also needs the main drive mounted, because proxies are offered only
            // alongside a mounted drive.
            proxies.Visibility = showProxyControls && row.MountPoint is not null ? Visibility.Visible : Visibility.Collapsed;
            connectProxies.Text = row.ProxyMountPoint is not null ? "Disconnect proxies" : row.ProxyReconnecting ? "Cancel proxy reconnect" : "Connect proxies";
            openProxies.Visibility = row.ProxyMountPoint is null ? Visibility.Collapsed : Visibility.Visible;
            var proxyDetailText = new List<string>();
            if (showProxyControls && row.ProxyCollisions > 0)
            {
                proxyDetailText.Add($"{row.ProxyCollisions} ambiguous proxy names hidden. Rename conflicting videos or folders to link them safely.");
            }
            if (showProxyControls && row.ProxyReconnecting)
            {
                proxyDetailText.Add("Waiting to reconnect proxies");
            }
            if (showProxyControls && row.Proxies is { } proxyStatistics)
            {
                proxyDetailText.Add($"Browsed proxies: {proxyStatistics.Ready} ready, {proxyStatistics.Pending} generating, {proxyStatistics.Failures.Length} failed, {proxyStatistics.Unavailable} unavailable");
                // Adds one line per failure, with the code in parentheses when present. For
                // example, path "a/b.mov" with no code gives "Proxy failed: a/b.mov".
                proxyDetailText.AddRange(proxyStatistics.Failures.Select(failure => "Proxy failed: " + failure.Path + (failure.Code is null ? "" : " (" + failure.Code + ")")));
            }
            // The existing lines' texts are compared in order with the new list. The TextBlocks
            // are rebuilt only when something differs, so a refresh with unchanged details leaves
            // the panel untouched.
            if (!proxyDetails.Children.OfType<TextBlock>().Select(line => line.Text).SequenceEqual(proxyDetailText))
            {
                proxyDetails.Children.Clear();
                foreach (var line in proxyDetailText)
                {
                    proxyDetails.Children.Add(new TextBlock { Text = line, FontSize = 12, TextWrapping = TextWrapping.Wrap });
                }
            }

            // "waiting" counts as on, so the toggle shows that a reconnect is still intended.
            var wanted = row.State is "connecting" or "connected" or "waiting";
            // The flag is set before changing IsOn and cleared in finally, so it resets even if
            // setting IsOn throws.
            updating = true;
            try
            {
                if (toggle.IsOn != wanted)
                {
                    toggle.IsOn = wanted;
                }
            }
            finally
            {
                updating = false;
            }
            // Availability only enables or disables the toggle. Its on/off position still follows
            // the drive state.
            toggle.IsEnabled = available;
            AutomationProperties.SetName(toggle, "Connect " + row.Drive.Name);
            // The tooltip names the action a click would take, which is the opposite of the
            // current position.
            ToolTipService.SetToolTip(toggle, wanted ? "Disconnect" : "Connect");
        }
    }
}
