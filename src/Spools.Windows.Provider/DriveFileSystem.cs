/*
 * Exposes a DriveVolume as a Dokan file system by turning each kernel callback into volume calls
 * and an NtStatus result. CreateFile checks access rights, share modes and volume permissions
 * under handlesGate, then stores an OpenHandle in info.Context, and every later callback reads it
 * from there. Cleanup and CloseFile undo an open in that order. Cleanup drops the handle from
 * sharing checks and may finish a deletion; CloseFile then closes the writer, releases the draft
 * and lowers openFiles. Deletions are marked through PrepareDeletion and SetDeletion and are
 * finished by the cleanup of the last handle on the node, while Failure turns exceptions into
 * status codes.
 */
namespace Spools.Windows.Provider;

using System.IO;
using System.Security.AccessControl;
using DokanNet;
using FileAccess = DokanNet.FileAccess;

internal sealed class DriveFileSystem(DriveVolume volume, ClientConfiguration configuration) : IDokanOperations
{
	private DriveVolume volume = volume;
	private ClientConfiguration configuration = configuration;
	/// <summary>
	/// Completes when Dokan reports the mount and faults if the unmount comes first. TrySet calls
	/// leave an already completed task unchanged, so a later Unmounted does not undo a successful
	/// Ready. RunContinuationsAsynchronously keeps awaiting code off the Dokan callback thread.
	/// </summary>
	private readonly TaskCompletionSource ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
	/// <summary>
	/// Counts opens from a successful CreateFile until CloseFile, stream opens included, and is
	/// guarded by handlesGate.
	/// </summary>
	private int openFiles;
	/// <summary>
	/// While set, CreateFile refuses every open with AccessDenied.
	/// </summary>
	private bool preparingUpdate;
	private readonly object handlesGate = new();
	/// <summary>
	/// Holds the non-stream opens that share-mode and deletion checks look at; Cleanup removes
	/// entries, so a handle leaves this list before CloseFile finishes.
	/// </summary>
	private readonly List<OpenHandle> handles = [];
	/// <summary>
	/// Deletion tokens whose marking handle was cleaned up while other handles on the node stayed
	/// open; SetDeletion skips FinishDelete for these.
	/// </summary>
	private readonly HashSet<string> closedDeletions = [];
	/// <summary>
	/// Source of Reader ids, raised atomically so each OpenHandle gets a distinct id, starting at
	/// 1.
	/// </summary>
	private static long nextReader;
	/// <summary>
	/// Requesting any of these rights on a named stream is refused.
	/// </summary>
	private const FileAccess WriteAccess = FileAccess.GenericAll
		| FileAccess.GenericWrite
		| FileAccess.WriteData
		| FileAccess.AppendData
		| FileAccess.WriteExtendedAttributes
		| FileAccess.DeleteChild
		| FileAccess.WriteAttributes
		| FileAccess.Delete
		| FileAccess.ChangePermissions
		| FileAccess.SetOwnership;

	public Task Ready => ready.Task;

	public bool HasOpenFiles
	{
		get
		{
			lock (handlesGate)
			{
				return openFiles != 0;
			}
		}
	}

	/// <summary>
	/// The check and the flag change happen under the same lock CreateFile takes, so no open can
	/// start between them. Opens stay refused until CancelUpdatePreparation runs.
	/// </summary>
	public bool TryPrepareUpdate()
	{
		lock (handlesGate)
		{
			if (openFiles != 0)
				return false;
			preparingUpdate = true;
			return true;
		}
	}

	public void CancelUpdatePreparation()
	{
		lock (handlesGate)
			preparingUpdate = false;
	}

	public NtStatus CreateFile(
		string fileName,
		FileAccess access,
		FileShare share,
		FileMode mode,
		FileOptions options,
		FileAttributes attributes,
		IDokanFileInfo info)
	{
		// The whole open runs under handlesGate, so permission checks, sharing checks and
		// registration in handles happen as one step relative to other opens and cleanups.
		lock (handlesGate)
			try
			{
				if(!volume.Enabled || preparingUpdate) return NtStatus.AccessDenied;
				// Strips the 7-character default-stream suffix, so "\a.txt::$DATA" opens "\a.txt"
				// itself.
				if (fileName.EndsWith("::$DATA", StringComparison.OrdinalIgnoreCase))
					fileName = fileName[..^7];
				// Any colon left names an alternate stream. Only the two names below are served,
				// read-only, from the bytes ReadIdentity returns.
				var streamIndex = fileName.IndexOf(':');
				if (streamIndex >= 0)
				{
					if((access & WriteAccess) != 0 || mode != FileMode.Open || options.HasFlag(FileOptions.DeleteOnClose))
						return NtStatus.AccessDenied;
					var stream = fileName[(streamIndex + 1)..];
					// Removes a 6-character ":$DATA" suffix, so "name:$DATA" is compared as
					// "name".
					if(stream.EndsWith(":$DATA", StringComparison.OrdinalIgnoreCase)) stream = stream[..^6];
					var driveStream = stream.Equals("studio.elrerex.drive", StringComparison.OrdinalIgnoreCase);
					if (!driveStream && !stream.Equals("studio.elrerex.node-id",
						    StringComparison.OrdinalIgnoreCase))
						return NtStatus.ObjectNameNotFound;
					if(!volume.TryGetEntry(fileName[..streamIndex], out var streamOwner) || volume.IsDeletePending(streamOwner.Node.Id))
						return NtStatus.ObjectNameNotFound;
					var identity = volume.ReadIdentity(streamOwner.Node, driveStream);
					// Stream handles are counted in openFiles but are not added to handles, so
					// they take no part in sharing or deletion checks.
					info.Context = new OpenHandle(streamOwner.Node, share, true, false, false, false)
						{ Identity = identity };
					info.IsDirectory = false;
					openFiles++;
					return NtStatus.Success;
				}
				var exists = volume.TryGetEntry(fileName, out var entry);
				if (exists && volume.IsDeletePending(entry.Node.Id))
					return NtStatus.DeletePending;
				// For a name that does not exist, whether it is a directory comes from Dokan's
				// flag or the Directory attribute.
				var directory = exists ? entry.IsDirectory : info.IsDirectory || (attributes & FileAttributes.Directory) != 0;
				var writes = !directory && (access & (FileAccess.GenericWrite | FileAccess.WriteData | FileAccess.AppendData)) != 0;
				// Append-only opens route every write to the end of the file.
				var append = (access & FileAccess.AppendData) != 0 && (access & (FileAccess.GenericWrite | FileAccess.WriteData)) == 0;
				// Starts with all write-like rights and narrows them. Namespace editors may change
				// permissions, owner and attributes. Data-write rights are allowed on directories,
				// on new names, or when the namespace is editable. Example: WriteData on an
				// existing file without CanEditNamespace remains forbidden, so the open is logged
				// and denied.
				var forbidden = FileAccess.GenericAll | FileAccess.GenericWrite | FileAccess.WriteData | FileAccess.AppendData
					| FileAccess.WriteExtendedAttributes | FileAccess.WriteAttributes | FileAccess.ChangePermissions | FileAccess.SetOwnership;
				// GenericWrite or WriteAttributes lets this handle use SetFileAttributes and
				// SetFileTime.
				var metadata = (access & (FileAccess.GenericWrite | FileAccess.WriteAttributes)) != 0;
				if (volume.CanEditNamespace) forbidden &= ~(FileAccess.ChangePermissions | FileAccess.SetOwnership | FileAccess.WriteAttributes);
				if (directory) forbidden &= ~(FileAccess.GenericWrite | FileAccess.WriteData | FileAccess.AppendData);
				else if (!exists || volume.CanEditNamespace) forbidden &= ~(FileAccess.GenericWrite | FileAccess.WriteData | FileAccess.AppendData);
				if ((access & forbidden) != 0)
				{
					ClientLog.Write(configuration, "file_access_denied", new
						{ access = access.ToString(), forbidden = (access & forbidden).ToString() });
					return NtStatus.AccessDenied;
				}
				var reads = (access & (FileAccess.GenericRead | FileAccess.GenericAll | FileAccess.ReadData)) != 0;
				var deletes = (access & FileAccess.Delete) != 0;
				// Passing the forbidden mask is not enough. Writing a new file with WriteData but
				// no namespace permission gets past it and is refused here.
				if ((deletes || writes) && !volume.CanEditNamespace) return NtStatus.AccessDenied;
				if (exists && writes && volume.GetMetadata(entry.Node).Attributes.HasFlag(FileAttributes.ReadOnly))
					return NtStatus.AccessDenied;
				if (!exists)
				{
					// Open and Truncate never create. A missing file is created only by a write
					// open, while a missing directory may be created without write access.
					if (mode == FileMode.Open || mode == FileMode.Truncate) return NtStatus.ObjectNameNotFound;
					if (!directory && !writes) return NtStatus.AccessDenied;
					var created = directory ? volume.CreateDirectory(fileName) : volume.CreateFile(fileName);
					entry = new(fileName, created);
					volume.SetMetadata(created, attributes);
				}
				else
				{
					if (mode == FileMode.CreateNew) return NtStatus.ObjectNameCollision;
					// Replacing, truncating or appending to an existing entry needs a write open
					// on a file.
					if (mode == FileMode.Create || mode is FileMode.Truncate or FileMode.Append)
					{
						if (directory || !writes) return NtStatus.AccessDenied;
					}
				}
				// Sharing is checked both ways: each existing handle's share mode must allow the
				// new access, and the new share mode must allow each existing handle's access.
				// Nodes are matched with SameIdentity rather than by comparing ids.
				if (handles.Any(handle => volume.SameIdentity(handle.Node.Id, entry.Node.Id) && !((!reads
					|| handle.Share.HasFlag(FileShare.Read)) && (!deletes
					|| handle.Share.HasFlag(FileShare.Delete)) && (!writes || handle.Share.HasFlag(FileShare.Write))
					&& (!handle.Reads || share.HasFlag(FileShare.Read)) && (!handle.Deletes
						|| share.HasFlag(FileShare.Delete)) && (!handle.Writes || share.HasFlag(FileShare.Write)))))
					return NtStatus.SharingViolation;
				if (writes)
				{
					// The writer is opened before truncation, and the node it returns replaces the
					// entry's node. If truncation fails, the writer is closed before rethrowing.
					entry = entry with
					{
						Node = volume.OpenWriter(fileName, entry.Node,
							exists && (mode == FileMode.Create || mode == FileMode.Truncate))
					};
					try
					{
						if (exists && (mode == FileMode.Create || mode == FileMode.Truncate))
							volume.Truncate(entry.Node.Id, 0);
					}
					catch
					{
						volume.CloseWriter(entry.Node.Id);
						throw;
					}
				}
				OpenHandle opened;
				// If acquiring the draft fails, the writer opened above is closed as well.
				try { opened = new OpenHandle(entry.Node, share, reads, deletes, writes, append) { Metadata = metadata, Draft = volume.AcquireDraft(entry.Node) }; }
				catch
				{
					if (writes) volume.CloseWriter(entry.Node.Id);
					throw;
				}
				// The handle is registered only after the writer and the draft are both in place.
				handles.Add(opened);
				info.Context = opened;
				info.IsDirectory = entry.IsDirectory;
				openFiles++;
				// DeleteOnClose marks the deletion at once. If marking fails, CloseFile undoes the
				// open, openFiles included; its nested lock works because Monitor locks are
				// reentrant.
				if ((options & FileOptions.DeleteOnClose) != 0)
				{
					var status = PrepareDeletion(opened);
					if (status != NtStatus.Success)
					{
						CloseFile(fileName, info);
						return status;
					}
				}
				// With OpenOrCreate on an existing name the handle stays open, and the collision
				// status only reports that the name already existed.
				return exists && mode == FileMode.OpenOrCreate ? NtStatus.ObjectNameCollision : NtStatus.Success;
			}
			catch (Exception ex)
			{
				return Failure(ex);
			}
	}

	public void Cleanup(string fileName, IDokanFileInfo info)
	{
		lock (handlesGate)
		{
			// Stream handles have nothing to undo here because they were never put in handles.
			if (info.Context is not OpenHandle opened) return;
			if (opened.Identity != null)
				return;
			volume.CloseRead(opened.Reader);
			handles.Remove(opened);
			// A deletion is finished either from this handle's own mark or from one the volume
			// already has pending for the node, and only once no handle on the same identity
			// remains.
			var deletion = opened.Deletion ?? volume.PendingDeletion(opened.Node.Id);
			if (deletion != null)
			{
				if (opened.Deletion != null) closedDeletions.Add(deletion);
				try
				{
					if (!handles.Any(handle => volume.SameIdentity(handle.Node.Id, opened.Node.Id)))
					{
						volume.FinishDelete(deletion, true);
						closedDeletions.Remove(deletion);
					}
				}
				catch (Exception ex)
				{
					_ = Failure(ex);
				}
				// Cleared so a later SetDeletion on this handle does not act on a token that has
				// already been handled.
				opened.Deletion = null;
			}
		}
	}

	/// <summary>
	/// Runs Cleanup first, then releases the writer and the draft. Lowering openFiles sits in the
	/// innermost finally so the count drops even when closing the writer or releasing the draft
	/// throws.
	/// </summary>
	public void CloseFile(string fileName, IDokanFileInfo info)
	{
		Cleanup(fileName, info);
		if (info.Context is OpenHandle opened)
		{
			try
			{
				if (opened.Writes)
					volume.CloseWriter(opened.Node.Id);
			}
			catch (Exception ex)
			{
				Failure(ex);
			}
			finally
			{
				try
				{
					if(opened.Draft)
						volume.ReleaseDraft(opened.Node.Id);
				}
				finally
				{
					lock (handlesGate)
						openFiles--;
				}
			}
		}
		info.Context = null;
	}

	public NtStatus ReadFile(string fileName, byte[] buffer, out int bytesRead, long offset, IDokanFileInfo info)
	{
		try
		{
			if (info.Context is not OpenHandle opened)
			{
				bytesRead = 0;
				return NtStatus.InvalidHandle;
			}
			if (opened.Identity is { } identity)
			{
				if(!volume.Enabled) throw new UnauthorizedAccessException();
				if (offset < 0)
				{
					bytesRead = 0;
					return NtStatus.InvalidParameter;
				}
				// Example: 10 identity bytes, offset 4, 16-byte buffer gives min(16, 6) = 6 bytes;
				// an offset of 10 or more gives 0.
				bytesRead = offset >= identity.Length ? 0 : Math.Min(buffer.Length, identity.Length - (int)offset);
				if (bytesRead > 0) identity.AsSpan((int)offset, bytesRead).CopyTo(buffer);
				return NtStatus.Success;
			}
			// The handle's Reader id goes with each read, and Cleanup passes the same id to
			// CloseRead.
			bytesRead = volume.Read(opened.Node, offset, buffer, opened.Reader);
			return NtStatus.Success;
		}
		catch (UnauthorizedAccessException)
		{
			bytesRead = 0;
			return NtStatus.AccessDenied;
		}
		catch (Exception ex)
		{
			ClientLog.Write(configuration, "file_read_failed", new { type = ex.GetType().Name });
			bytesRead = 0;
			return NtStatus.InternalError;
		}
	}

	public NtStatus WriteFile(string fileName, byte[] buffer, out int bytesWritten, long offset, IDokanFileInfo info)
	{
		bytesWritten = 0;
		try
		{
			if (info.Context is not OpenHandle opened || !opened.Writes) return NtStatus.AccessDenied;
			// Writes go to the end when Dokan asks for it or the handle was opened append-only,
			// and the whole buffer is reported as written.
			volume.Write(opened.Node.Id, offset, buffer, info.WriteToEndOfFile || opened.Append);
			bytesWritten = buffer.Length;
			return NtStatus.Success;
		}
		catch (Exception ex)
		{
			return Failure(ex);
		}
	}

	public NtStatus FlushFileBuffers(string fileName, IDokanFileInfo info) => NtStatus.Success;

	public NtStatus GetFileInformation(string fileName, out FileInformation fileInfo, IDokanFileInfo info)
	{
		try
		{
			if(!volume.Enabled)
			{
				fileInfo = default;
				return NtStatus.AccessDenied;
			}
			if (info.Context is OpenHandle opened)
			{
				if (opened.Identity is { } identityBytes)
				{
					fileInfo = new()
					{
						FileName = fileName,
						Attributes = FileAttributes.ReadOnly,
						Length = identityBytes.Length,
						CreationTime = opened.Node.CreatedAt,
						LastWriteTime = opened.Node.UpdatedAt,
						LastAccessTime = opened.Node.UpdatedAt
					};
					return NtStatus.Success;
				}
				// CurrentNode is used so an open handle sees changes made after it was opened.
				fileInfo = ToFileInformation(new(fileName, volume.CurrentNode(opened.Node)), true);
				return NtStatus.Success;
			}
			if (!volume.TryGetEntry(fileName, out var entry))
			{
				fileInfo = default;
				return NtStatus.ObjectNameNotFound;
			}
			if (volume.IsDeletePending(entry.Node.Id))
			{
				fileInfo = default;
				return NtStatus.DeletePending;
			}
			fileInfo = ToFileInformation(entry, true);
			return NtStatus.Success;
		}
		catch (Exception ex)
		{
			fileInfo = default;
			return Failure(ex);
		}
	}

	public NtStatus FindFiles(string fileName, out IList<FileInformation> files, IDokanFileInfo info)
	{
		try
		{
			if(!volume.Enabled)
			{
				files = [];
				return NtStatus.AccessDenied;
			}
			if (!volume.TryGetEntry(fileName, out var entry) || !entry.IsDirectory)
			{
				files = [];
				return NtStatus.ObjectPathNotFound;
			}
			// Entries with a pending deletion are hidden, and only names are returned, not full
			// paths.
			files = [.. volume.GetChildren(fileName).Where(e => !volume.IsDeletePending(e.Node.Id)).Select(e => ToFileInformation(e, false))];
			return NtStatus.Success;
		}
		catch (Exception ex)
		{
			files = [];
			return Failure(ex);
		}
	}

	public NtStatus FindFilesWithPattern(string fileName, string searchPattern, out IList<FileInformation> files, IDokanFileInfo info)
	{
		files = [];
		return NtStatus.NotImplemented;
	}

	public NtStatus SetFileAttributes(string fileName, FileAttributes attributes, IDokanFileInfo info)
	{
		try
		{
			if (info.Context is not OpenHandle opened || !opened.Metadata) return NtStatus.AccessDenied;
			volume.SetMetadata(opened.Node, attributes);
			return NtStatus.Success;
		}
		catch (Exception ex)
		{
			return Failure(ex);
		}
	}

	public NtStatus SetFileTime(string fileName, DateTime? creationTime, DateTime? lastAccessTime, DateTime? lastWriteTime, IDokanFileInfo info)
	{
		try
		{
			if (info.Context is not OpenHandle opened || !opened.Metadata) return NtStatus.AccessDenied;
			volume.SetMetadata(opened.Node, creationTime: creationTime, accessTime: lastAccessTime, writeTime: lastWriteTime);
			return NtStatus.Success;
		}
		catch (Exception ex)
		{
			return Failure(ex);
		}
	}

	public NtStatus DeleteFile(string fileName, IDokanFileInfo info) => SetDeletion(info);
	public NtStatus DeleteDirectory(string fileName, IDokanFileInfo info) => SetDeletion(info);

	/// <summary>
	/// When Dokan sets DeletePending the handle is marked. When it clears it, the mark is dropped,
	/// and FinishDelete(…, false) runs only if Cleanup has not recorded the token and no other
	/// handle holds it.
	/// </summary>
	private NtStatus SetDeletion(IDokanFileInfo info)
	{
		lock (handlesGate)
		{
			if (info.Context is not OpenHandle opened) return NtStatus.InvalidHandle;
			if(info.DeletePending) return PrepareDeletion(opened);
			try
			{
				var deletion = opened.Deletion;
				if (deletion != null && !closedDeletions.Contains(deletion) && !handles.Any(handle => !ReferenceEquals(handle, opened) && handle.Deletion == deletion))
					volume.FinishDelete(deletion, false);
				opened.Deletion = null;
				return NtStatus.Success;
			}
			catch (Exception ex)
			{
				return Failure(ex);
			}
		}
	}

	/// <summary>
	/// Callers hold handlesGate. The open needs Delete access, and every other handle on the node
	/// must share Delete. The ??= reuses an existing token, so marking twice calls PrepareDelete
	/// once.
	/// </summary>
	private NtStatus PrepareDeletion(OpenHandle opened)
	{
		try
		{
			if(!opened.Deletes) return NtStatus.AccessDenied;
			if(handles.Any(handle => !ReferenceEquals(handle, opened) && volume.SameIdentity(handle.Node.Id, opened.Node.Id)
				&& !handle.Share.HasFlag(FileShare.Delete))) return NtStatus.SharingViolation;
			opened.Deletion ??= volume.PrepareDelete(opened.Node.Id);
			return NtStatus.Success;
		}
		catch (Exception ex)
		{
			return Failure(ex);
		}
	}

	public NtStatus MoveFile(string oldName, string newName, bool replace, IDokanFileInfo info)
	{
		lock (handlesGate)
			try
			{
				if (info.Context is not OpenHandle opened || !opened.Deletes) return NtStatus.AccessDenied;
				if(handles.Any(handle => !ReferenceEquals(handle, opened) && volume.SameIdentity(handle.Node.Id, opened.Node.Id)
					&& !handle.Share.HasFlag(FileShare.Delete))) return NtStatus.SharingViolation;
				var targetOpen = false;
				// A target with the same identity as the source, such as a rename onto itself,
				// skips the collision and replace checks.
				if (volume.TryGetEntry(newName, out var target) && !volume.SameIdentity(target.Node.Id, opened.Node.Id))
				{
					if (!replace) return NtStatus.ObjectNameCollision;
					var targetHandles = handles.Where(handle => volume.SameIdentity(handle.Node.Id, target.Node.Id)).ToArray();
					if (targetHandles.Any(handle => !handle.Share.HasFlag(FileShare.Delete)))
						return NtStatus.SharingViolation;
					// Tells Move whether the replaced target still has open handles.
					targetOpen = targetHandles.Length != 0;
				}
				volume.Move(opened.Node.Id, newName, replace, targetOpen);
				return NtStatus.Success;
			}
			catch (Exception ex)
			{
				return Failure(ex);
			}
	}

	private NtStatus Failure(Exception error)
	{
		// Logging failures are swallowed so a status is always returned.
		try
		{
			ClientLog.Write(configuration, "namespace_request_failed",
				new { errorType = error.GetType().Name, error.HResult });
		}
		catch (Exception) { }
		// Only the two HResults listed map to DiskFull, and only the one listed maps to
		// DirectoryNotEmpty. Anything unlisted becomes InternalError.
		return error switch
		{
			UnauthorizedAccessException => NtStatus.AccessDenied,
			DirectoryNotFoundException => NtStatus.ObjectPathNotFound,
			FileNotFoundException => NtStatus.ObjectNameNotFound,
			IOException when error.HResult == unchecked((int)0x80070027) || error.HResult == unchecked((int)0x80070070) => NtStatus.DiskFull,
			IOException when error.HResult == unchecked((int)0x80070091) => NtStatus.DirectoryNotEmpty,
			_ => NtStatus.InternalError
		};
	}

	public NtStatus SetEndOfFile(string fileName, long length, IDokanFileInfo info)
	{
		try
		{
			if (info.Context is not OpenHandle opened || !opened.Writes) return NtStatus.AccessDenied;
			volume.Truncate(opened.Node.Id, length);
			return NtStatus.Success;
		}
		catch (Exception ex)
		{
			return Failure(ex);
		}
	}

	public NtStatus SetAllocationSize(string fileName, long length, IDokanFileInfo info)
	{
		if (info.Context is not OpenHandle opened || !opened.Writes) return NtStatus.AccessDenied;
		// Only shrinking changes the file. With a 100-byte file, 40 truncates to 40, while 200
		// succeeds and changes nothing.
		return length < volume.CurrentNode(opened.Node).SizeBytes ? SetEndOfFile(fileName, length, info) : NtStatus.Success;
	}

	public NtStatus LockFile(string fileName, long offset, long length, IDokanFileInfo info) => NtStatus.Success;
	public NtStatus UnlockFile(string fileName, long offset, long length, IDokanFileInfo info) => NtStatus.Success;

	public NtStatus GetDiskFreeSpace(out long freeBytesAvailable, out long totalNumberOfBytes, out long totalNumberOfFreeBytes, IDokanFileInfo info)
	{
		totalNumberOfBytes = freeBytesAvailable = totalNumberOfFreeBytes = 0;
		var usage = volume.StorageUsage;
		// Without usage figures the call reports DeviceBusy, and all three outputs stay 0.
		if (usage == null) return NtStatus.DeviceBusy;
		totalNumberOfBytes = usage.LimitBytes;
		// Clamped at zero, so a limit of 100 with 120 used reports 0 free.
		totalNumberOfFreeBytes = Math.Max(0, usage.LimitBytes - usage.UsedBytes);
		// Without namespace permission the caller is told no space is available.
		freeBytesAvailable = volume.NamespacePermission ? totalNumberOfFreeBytes : 0;
		return NtStatus.Success;
	}

	public NtStatus GetVolumeInformation(out string volumeLabel, out FileSystemFeatures features, out string fileSystemName, out uint maximumComponentLength, IDokanFileInfo info)
	{
		// The label is cut to at most 32 characters.
		volumeLabel = volume.Drive.Name.Length > 32 ? volume.Drive.Name[..32] : volume.Drive.Name;
		fileSystemName = "Spools";
		maximumComponentLength = 255;
		features = FileSystemFeatures.CasePreservedNames
			| FileSystemFeatures.UnicodeOnDisk
			| FileSystemFeatures.SupportsRemoteStorage;
		if (!volume.NamespacePermission) features |= FileSystemFeatures.ReadOnlyVolume;
		return NtStatus.Success;
	}

	public NtStatus GetFileSecurity(string fileName, out FileSystemSecurity security, AccessControlSections sections, IDokanFileInfo info)
	{
		security = null;
		return NtStatus.NotImplemented;
	}

	public NtStatus SetFileSecurity(string fileName, FileSystemSecurity security, AccessControlSections sections, IDokanFileInfo info) => NtStatus.AccessDenied;

	public NtStatus Mounted(string mountPoint, IDokanFileInfo info)
	{
		ready.TrySetResult();
		return NtStatus.Success;
	}

	public NtStatus Unmounted(IDokanFileInfo info)
	{
		ready.TrySetException(new IOException("Drive disconnected before it was ready."));
		return NtStatus.Success;
	}

	public NtStatus FindStreams(string fileName, out IList<FileInformation> streams, IDokanFileInfo info)
	{
		streams = [];
		return NtStatus.NotImplemented;
	}

	private FileInformation ToFileInformation(VolumeEntry entry, bool includePath)
	{
		var metadata = volume.GetMetadata(entry.Node);
		return new()
		{
			FileName = includePath ? entry.Path : entry.Name,
			Attributes = metadata.Attributes,
			CreationTime = metadata.Created,
			LastAccessTime = metadata.Accessed,
			LastWriteTime = metadata.Modified,
			Length = entry.Length
		};
	}

	/// <summary>
	/// Per-open state kept in info.Context. A non-null Identity marks a stream handle, which reads
	/// from those bytes instead of the volume.
	/// </summary>
	private sealed class OpenHandle(StorageNode node, FileShare share, bool reads, bool deletes, bool writes, bool append)
	{
		public StorageNode Node { get; } = node;
		public long Reader { get; } = Interlocked.Increment(ref nextReader);
		public FileShare Share { get; } = share;
		public bool Reads { get; } = reads;
		public bool Deletes { get; } = deletes;
		public bool Writes { get; } = writes;
		public bool Append { get; } = append;
		public bool Draft { get; set; }
		public bool Metadata { get; set; }
		/// <summary>
		/// Token from PrepareDelete while this handle has marked its node for deletion, otherwise
		/// null.
		/// </summary>
		public string? Deletion { get; set; }
		public byte[]? Identity { get; init; }
	}
}
