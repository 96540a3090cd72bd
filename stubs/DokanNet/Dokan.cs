// Stand-in for the Dokan user-mode file-system driver (package DokanNet), used where Windows is not.
// A mount makes its mount point an empty folder (on Linux "Z:\" is a relative name), calls Mounted
// and serves the file system on the named pipe "dokan-" + the mount point's letters (dokan-Z),
// where each text command becomes the calls Windows would make (see DokanInstance.Execute).
using DokanNet.Logging;

namespace DokanNet;

public sealed class Dokan : IDisposable
{
	/// <summary>Process-wide, as drive letters are machine-wide on Windows: a second mount of one point fails.</summary>
	private static readonly Dictionary<string, DokanInstance> mounts = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>Nothing is logged here.</summary>
	public Dokan(ILogger logger) { }

	internal static string Key(string mountPoint) => mountPoint.TrimEnd('\\', '/');

	internal static void Add(string mountPoint, DokanInstance instance)
	{
		lock (mounts)
			if (!mounts.TryAdd(Key(mountPoint), instance)) throw new IOException(mountPoint + " is already mounted.");
	}

	internal static void Remove(string mountPoint)
	{
		lock (mounts) mounts.Remove(Key(mountPoint));
	}

	/// <summary>Unmounts whatever is mounted at the mount point; false when nothing is.</summary>
	public bool RemoveMountPoint(string mountPoint)
	{
		DokanInstance? instance;
		lock (mounts) mounts.TryGetValue(Key(mountPoint), out instance);
		instance?.Dispose();
		return instance is not null;
	}

	public void Dispose()
	{
		DokanInstance[] all;
		lock (mounts) all = [.. mounts.Values.Where(instance => instance.Owner == this)];
		foreach (var instance in all) instance.Dispose();
	}
}

public sealed class DokanMountOptions
{
	public string MountPoint { get; set; } = "";
	public DokanOptions Options { get; set; }
}

public sealed class DokanInstanceBuilder(Dokan dokan)
{
	private readonly DokanMountOptions options = new();

	public DokanInstanceBuilder ConfigureLogger(Func<ILogger> create) => this;

	public DokanInstanceBuilder ConfigureOptions(Action<DokanMountOptions> configure)
	{
		configure(options);
		return this;
	}

	public DokanInstance Build(IDokanOperations operations) => new(dokan, operations, options);
}

internal sealed class DokanFileInfo : IDokanFileInfo
{
	public object? Context { get; set; }
	public bool IsDirectory { get; set; }
	public bool DeletePending { get; set; }
	public bool WriteToEndOfFile { get; set; }
}
