// Stand-in for the native crash-handler library, which no package registry here serves. It
// creates the folder the handler would write native crash envelopes into and captures nothing.
namespace Spools.Windows;

public sealed class NativeCrashCapture : IDisposable
{
    public NativeCrashCapture(string directory) => Directory.CreateDirectory(Path.Combine(directory, "cache"));

    public void Dispose() { }
}
