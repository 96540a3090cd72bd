// Stand-in for the Dokan user-mode file-system driver (package DokanNet), used where Windows is not.
// One mounted file system: its mount-point folder and the pipe "dokan-<letters>" that turns one text
// command a line into the calls Windows would make. Paths are volume paths such as \dir\a.txt
// (/ is taken for \; "quotes" hold spaces); a path may name a stream, \a.txt:stream. Commands:
//   ls PATH [PATTERN]   one line per entry: name TAB size TAB d|f
//   stat PATH           name TAB size TAB d|f TAB attributes TAB created TAB written
//   get PATH LOCALFILE  put LOCALFILE PATH  mkdir PATH  mv OLD NEW [replace]  rm PATH  df
//   open PATH [SHARE]   holds a read handle (SHARE as System.IO.FileShare, default Read); close PATH
// The reply ends with a line "ok" or "error <NtStatus>".
using System.IO.Enumeration;
using System.IO.Pipes;
using System.Text;
using System.Text.RegularExpressions;

namespace DokanNet;

public sealed class DokanInstance : IDisposable
{
	private const FileShare ShareAll = FileShare.ReadWrite | FileShare.Delete;
	private readonly IDokanOperations operations;
	private readonly DokanOptions options;
	private readonly CancellationTokenSource stopping = new();
	private readonly Dictionary<string, List<DokanFileInfo>> held = new(StringComparer.OrdinalIgnoreCase);
	private int notifications, disposed;

	internal DokanInstance(Dokan dokan, IDokanOperations operations, DokanMountOptions mount)
	{
		(Owner, this.operations, options, MountPoint) = (dokan, operations, mount.Options, mount.MountPoint);
		PipeName = "dokan-" + string.Concat(MountPoint.Where(char.IsLetterOrDigit));
		Dokan.Add(MountPoint, this);
		Directory.CreateDirectory(MountPoint);
		_ = ServeAsync(stopping.Token);
		operations.Mounted(MountPoint, new DokanFileInfo());
	}

	internal Dokan Owner { get; }
	public string MountPoint { get; }
	public string PipeName { get; }
	/// <summary>Notify* calls are accepted and only counted.</summary>
	public int Notifications => notifications;

	public bool NotifyCreate(string path, bool isDirectory) => Count();
	public bool NotifyDelete(string path, bool isDirectory) => Count();
	public bool NotifyUpdate(string path) => Count();

	private bool Count()
	{
		Interlocked.Increment(ref notifications);
		return true;
	}

	/// <summary>Ends the pipe, closes held handles, calls Unmounted and removes the mount-point folder.</summary>
	public void Dispose()
	{
		if (Interlocked.Exchange(ref disposed, 1) != 0) return;
		stopping.Cancel();
		List<(string, DokanFileInfo)> open;
		lock (held)
		{
			open = [.. held.SelectMany(pair => pair.Value.Select(info => (pair.Key, info)))];
			held.Clear();
		}
		foreach (var (path, info) in open) Close(path, info);
		operations.Unmounted(new DokanFileInfo());
		Dokan.Remove(MountPoint);
		try { Directory.Delete(MountPoint); } catch (IOException) { }
	}

	private async Task ServeAsync(CancellationToken token)
	{
		while (!token.IsCancellationRequested)
		{
			var pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
				PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
			try { await pipe.WaitForConnectionAsync(token); }
			catch (OperationCanceledException) { await pipe.DisposeAsync(); return; }
			_ = Task.Run(() => ConverseAsync(pipe, token));
		}
	}

	private async Task ConverseAsync(NamedPipeServerStream pipe, CancellationToken token)
	{
		try
		{
			using var reader = new StreamReader(pipe);
			using var writer = new StreamWriter(pipe) { AutoFlush = true };
			while (await reader.ReadLineAsync(token) is { } line)
				if (!string.IsNullOrWhiteSpace(line)) await writer.WriteAsync(Execute(line));
		}
		catch (Exception error) when (error is IOException or OperationCanceledException or ObjectDisposedException) { }
		finally { await pipe.DisposeAsync(); }
	}

	internal string Execute(string line)
	{
		var words = Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Select(match => match.Groups[match.Groups[1].Success ? 1 : 2].Value).ToArray();
		var reply = new StringBuilder();
		NtStatus status;
		try
		{
			status = words[0] switch
			{
				"ls" => List(Remote(words[1]), words.Length > 2 ? words[2] : "*", reply),
				"stat" => Stat(Remote(words[1]), reply),
				"get" => Get(Remote(words[1]), words[2], reply),
				"put" => Put(words[1], Remote(words[2]), reply),
				"mkdir" => Run(Remote(words[1]), FileAccess.ReadData | FileAccess.Synchronize, FileShare.ReadWrite, FileMode.CreateNew, true,
					_ => NtStatus.Success, FileAttributes.Normal),
				"mv" => Run(Remote(words[1]), FileAccess.Delete | FileAccess.ReadAttributes | FileAccess.Synchronize, ShareAll, FileMode.Open, false,
					info => operations.MoveFile(Remote(words[1]), Remote(words[2]), words.Length > 3 && words[3] == "replace", info)),
				"rm" => Remove(Remote(words[1])),
				"df" => Free(reply),
				"open" => Hold(Remote(words[1]), words.Length > 2 ? Enum.Parse<FileShare>(words[2], true) : FileShare.Read),
				"close" => Release(Remote(words[1])),
				_ => throw new ArgumentException("Unknown command " + words[0])
			};
		}
		catch (Exception error) when (error is ArgumentException or IndexOutOfRangeException)
		{
			reply.AppendLine("usage: ls|stat|get|put|mkdir|mv|rm|df|open|close, see the top of DokanInstance.cs");
			status = NtStatus.InvalidParameter;
		}
		catch (Exception error)
		{
			reply.AppendLine(error.GetType().Name + ": " + error.Message);
			status = NtStatus.InternalError;
		}
		return reply.Append(status == NtStatus.Success ? "ok" : "error " + status).Append('\n').ToString();
	}

	private static string Remote(string path)
	{
		path = path.Replace('/', '\\');
		return path.StartsWith('\\') ? path : "\\" + path;
	}

	/// <summary>CreateFile as the driver makes it; only a Success leaves a handle open.</summary>
	private NtStatus Open(string path, FileAccess access, FileShare share, FileMode mode, bool directory, FileAttributes attributes, out DokanFileInfo info)
	{
		info = new() { IsDirectory = directory };
		// A stream name reaches the file system only when the mount asked for streams.
		if (path.Contains(':') && !options.HasFlag(DokanOptions.AltStream)) return NtStatus.ObjectNameInvalid;
		var status = operations.CreateFile(path, access, share, mode, FileOptions.None, attributes, info);
		// For OpenOrCreate a collision only says that the name already existed.
		return status == NtStatus.ObjectNameCollision && mode == FileMode.OpenOrCreate ? NtStatus.Success : status;
	}

	private void Close(string path, DokanFileInfo info)
	{
		operations.Cleanup(path, info);
		operations.CloseFile(path, info);
	}

	/// <summary>Open, one operation through the handle, then Cleanup and CloseFile.</summary>
	private NtStatus Run(string path, FileAccess access, FileShare share, FileMode mode, bool directory,
		Func<DokanFileInfo, NtStatus> operation, FileAttributes attributes = 0)
	{
		var status = Open(path, access, share, mode, directory, attributes, out var info);
		if (status != NtStatus.Success) return status;
		try { return operation(info); }
		finally { Close(path, info); }
	}

	private NtStatus List(string path, string pattern, StringBuilder reply) =>
		Run(path, FileAccess.ReadData | FileAccess.Synchronize, ShareAll, FileMode.Open, true, info =>
		{
			var status = operations.FindFilesWithPattern(path, pattern, out var files, info);
			// NotImplemented: the driver lists everything and matches the pattern itself.
			if (status == NtStatus.NotImplemented)
			{
				status = operations.FindFiles(path, out files, info);
				files = [.. files.Where(file => FileSystemName.MatchesWin32Expression(pattern, file.FileName))];
			}
			foreach (var file in files) reply.AppendLine(Describe(file, false));
			return status;
		});

	private NtStatus Stat(string path, StringBuilder reply) =>
		Run(path, FileAccess.ReadAttributes | FileAccess.Synchronize, ShareAll, FileMode.Open, false, info =>
		{
			var status = operations.GetFileInformation(path, out var file, info);
			if (status == NtStatus.Success) reply.AppendLine(Describe(file, true));
			return status;
		});

	private static string Describe(FileInformation file, bool full) =>
		$"{file.FileName}\t{file.Length}\t{(file.Attributes.HasFlag(FileAttributes.Directory) ? 'd' : 'f')}"
		+ (full ? $"\t{file.Attributes}\t{file.CreationTime:o}\t{file.LastWriteTime:o}" : "");

	/// <summary>Reads from offset 0 in 64 KiB pieces until a read returns nothing.</summary>
	private NtStatus Get(string path, string local, StringBuilder reply) =>
		Run(path, FileAccess.GenericRead, FileShare.Read, FileMode.Open, false, info =>
		{
			using var target = File.Create(local);
			var buffer = new byte[64 * 1024];
			long offset = 0;
			while (true)
			{
				var status = operations.ReadFile(path, buffer, out var read, offset, info);
				if (status != NtStatus.Success) return status;
				if (read == 0) break;
				target.Write(buffer, 0, read);
				offset += read;
			}
			reply.AppendLine(offset + " bytes");
			return NtStatus.Success;
		});

	/// <summary>As a file copy: create or overwrite, set the end of file to the source's size, write in 64 KiB pieces.</summary>
	private NtStatus Put(string local, string path, StringBuilder reply)
	{
		using var source = File.OpenRead(local);
		return Run(path, FileAccess.GenericWrite, FileShare.None, FileMode.Create, false, info =>
		{
			var status = operations.SetEndOfFile(path, source.Length, info);
			var buffer = new byte[64 * 1024];
			long offset = 0;
			for (int read; status == NtStatus.Success && (read = source.Read(buffer)) > 0; offset += read)
				status = operations.WriteFile(path, read == buffer.Length ? buffer : buffer[..read], out _, offset, info);
			if (status == NtStatus.Success) reply.AppendLine(offset + " bytes");
			return status;
		}, FileAttributes.Normal);
	}

	/// <summary>As DeleteFile/RemoveDirectory: open for delete, set the disposition (DeleteFile or DeleteDirectory may refuse), then Cleanup deletes.</summary>
	private NtStatus Remove(string path) =>
		Run(path, FileAccess.Delete | FileAccess.ReadAttributes | FileAccess.Synchronize, ShareAll, FileMode.Open, false, info =>
		{
			info.DeletePending = true;
			var status = info.IsDirectory ? operations.DeleteDirectory(path, info) : operations.DeleteFile(path, info);
			if (status != NtStatus.Success) info.DeletePending = false;
			return status;
		});

	/// <summary>free TAB total TAB total free, then label TAB file system TAB features.</summary>
	private NtStatus Free(StringBuilder reply)
	{
		var status = operations.GetDiskFreeSpace(out var free, out var total, out var totalFree, new DokanFileInfo());
		if (status != NtStatus.Success) return status;
		reply.AppendLine($"{free}\t{total}\t{totalFree}");
		status = operations.GetVolumeInformation(out var label, out var features, out var name, out _, new DokanFileInfo());
		if (status == NtStatus.Success) reply.AppendLine($"{label}\t{name}\t{features}");
		return status;
	}

	private NtStatus Hold(string path, FileShare share)
	{
		var status = Open(path, FileAccess.GenericRead, share, FileMode.Open, false, 0, out var info);
		if (status != NtStatus.Success) return status;
		lock (held)
		{
			if (!held.TryGetValue(path, out var list)) held[path] = list = [];
			list.Add(info);
		}
		return NtStatus.Success;
	}

	private NtStatus Release(string path)
	{
		if (Take(path) is not { } info) return NtStatus.InvalidHandle;
		Close(path, info);
		return NtStatus.Success;
	}

	private DokanFileInfo? Take(string path)
	{
		lock (held)
		{
			if (!held.TryGetValue(path, out var list) || list.Count == 0) return null;
			var info = list[^1];
			list.RemoveAt(list.Count - 1);
			return info;
		}
	}
}
