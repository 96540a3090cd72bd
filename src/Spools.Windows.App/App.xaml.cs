/*
 * Starts the WinUI app as one instance per configured pipe name. The arguments choose the
 * configuration file and whether to start hidden. A named mutex tells a later launch that an
 * instance already runs, and a named auto-reset event lets that launch ask the running one to show
 * its window. Startup errors go to a file when hidden and to an error window otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Spools.Windows.App
{
    public partial class App : Application
    {
        private MainWindow window;
        /// <summary>
        /// Held in a field for the process lifetime, so later launches with the same pipe name find
        /// the mutex already existing.
        /// </summary>
        private Mutex singleInstance;
        private EventWaitHandle activation;
        private RegisteredWaitHandle activationWait;
        private CrashReporting crashReporting;

        public App()
        {
            InitializeComponent();
        }

        protected override void OnLaunched(LaunchActivatedEventArgs args)
        {
            List<string> arguments = Environment.GetCommandLineArgs().Skip(1).ToList();
            // Remove reports whether the flag was present and drops only its first occurrence, so
            // a repeated flag stays in the list and fails the usage check.
            bool background = arguments.Remove("--background");
            try
            {
                // Accepted forms are no remaining arguments, or exactly "--config" followed by one
                // path, e.g. ["--config", "a.json"].
                if (arguments.Count != 0 && (arguments.Count != 2 || arguments[0] != "--config"))
                {
                    throw new ArgumentException("Usage: Spools.Windows.App.exe [--config path] [--background]");
                }

                // Without --config, spools.json beside the executable is used, and either path is
                // made absolute.
                string configPath = Path.GetFullPath(arguments.Count == 2
                    ? arguments[1]
                    : Path.Combine(AppContext.BaseDirectory, "spools.json"));
                ClientConfiguration configuration = ClientConfiguration.Load(configPath);

                // Opened before the mutex check because a second launch needs it to signal the
                // first.
                activation = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\" + configuration.PipeName + "-activate");
                singleInstance = new Mutex(true, "Local\\" + configuration.PipeName + "-ui", out bool createdNew);
                // Another instance owns the UI, so a foreground launch wakes it through the event
                // before this process exits.
                if (!createdNew)
                {
                    if (!background)
                    {
                        activation.Set();
                    }
                    Exit();
                    return;
                }

                crashReporting = new CrashReporting(configuration, "app");
                window = new MainWindow(configuration, configPath, crashReporting);
                // The wait runs on a thread pool thread, so Show is queued onto the window's
                // dispatcher. Timeout.Infinite waits forever, and false keeps it registered so every
                // later start can reopen the window.
                activationWait = ThreadPool.RegisterWaitForSingleObject(
                    activation,
                    (_, _) => window.DispatcherQueue.TryEnqueue(window.Show),
                    null,
                    Timeout.Infinite,
                    false);

                if (!background)
                {
                    window.Show();
                }
            }
            catch (Exception exception)
            {
                // A hidden launch has no window to show the error, so it sets exit code 1 and
                // writes a timestamped startup-error.txt, ignoring failures while writing.
                if (background)
                {
                    Environment.ExitCode = 1;
                    try
                    {
                        string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Spools");
                        Directory.CreateDirectory(directory);
                        File.WriteAllText(Path.Combine(directory, "startup-error.txt"), $"{DateTimeOffset.UtcNow:O}\n{exception}");
                    }
                    catch (Exception)
                    {
                    }
                    Exit();
                    return;
                }

                new Window
                {
                    Title = "Spools could not start",
                    Content = new TextBlock
                    {
                        Text = exception.Message,
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(24)
                    }
                }.Activate();
            }
        }
    }
}
