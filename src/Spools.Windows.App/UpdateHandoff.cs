using System.Diagnostics;
using System.Text;

namespace Spools.Windows.App;

/// <summary>
/// Hands a downloaded installer to a detached PowerShell helper: it waits for this app to exit,
/// runs the installer, writes {message, succeeded} to the result path (shown by the next window)
/// and starts the app again with the same configuration.
/// </summary>
internal static class UpdateHandoff
{
    public static Task StartAsync(UpdateFeed.Downloaded installer, string appPath, string configPath, string resultPath)
    {
        var quote = MainWindow.Quote;
        var script = $$"""
            Wait-Process -Id {{Environment.ProcessId}} -ErrorAction SilentlyContinue
            try {
                $run = Start-Process -FilePath {{quote(installer.InstallerPath)}} -Wait -PassThru
                $ok = $run.ExitCode -eq 0
                $message = if ($ok) { {{quote($"Spools {installer.Version} was installed.")}} } else { "The update installer ended with code $($run.ExitCode)." }
            } catch {
                $ok = $false
                $message = "The update installer could not run: " + $_.Exception.Message
            }
            ConvertTo-Json @{ message = $message; succeeded = $ok } | Set-Content -LiteralPath {{quote(resultPath)}} -Encoding UTF8
            Start-Process -FilePath {{quote(appPath)}} -ArgumentList '--config', {{quote("\"" + configPath + "\"")}}
            """;
        var start = new ProcessStartInfo("powershell.exe") { UseShellExecute = false, CreateNoWindow = true };
        foreach (var argument in new[] { "-NoProfile", "-NonInteractive", "-WindowStyle", "Hidden", "-EncodedCommand",
                     Convert.ToBase64String(Encoding.Unicode.GetBytes(script)) })
            start.ArgumentList.Add(argument);
        using var helper = Process.Start(start) ?? throw new IOException("The update helper did not start.");
        return Task.CompletedTask;
    }
}
