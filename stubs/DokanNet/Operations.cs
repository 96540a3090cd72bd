// Stand-in for the Dokan user-mode file-system driver (package DokanNet), used where Windows is not.
// The callback interface and its types, with the members the provider calls.
using System.Security.AccessControl;

namespace DokanNet
{
	public interface IDokanOperations
	{
		NtStatus CreateFile(string fileName, FileAccess access, FileShare share, FileMode mode, FileOptions options, FileAttributes attributes, IDokanFileInfo info);
		void Cleanup(string fileName, IDokanFileInfo info);
		void CloseFile(string fileName, IDokanFileInfo info);
		NtStatus ReadFile(string fileName, byte[] buffer, out int bytesRead, long offset, IDokanFileInfo info);
		NtStatus WriteFile(string fileName, byte[] buffer, out int bytesWritten, long offset, IDokanFileInfo info);
		NtStatus FlushFileBuffers(string fileName, IDokanFileInfo info);
		NtStatus GetFileInformation(string fileName, out FileInformation fileInfo, IDokanFileInfo info);
		NtStatus FindFiles(string fileName, out IList<FileInformation> files, IDokanFileInfo info);
		NtStatus FindFilesWithPattern(string fileName, string searchPattern, out IList<FileInformation> files, IDokanFileInfo info);
		NtStatus SetFileAttributes(string fileName, FileAttributes attributes, IDokanFileInfo info);
		NtStatus SetFileTime(string fileName, DateTime? creationTime, DateTime? lastAccessTime, DateTime? lastWriteTime, IDokanFileInfo info);
		NtStatus DeleteFile(string fileName, IDokanFileInfo info);
		NtStatus DeleteDirectory(string fileName, IDokanFileInfo info);
		NtStatus MoveFile(string oldName, string newName, bool replace, IDokanFileInfo info);
		NtStatus SetEndOfFile(string fileName, long length, IDokanFileInfo info);
		NtStatus SetAllocationSize(string fileName, long length, IDokanFileInfo info);
		NtStatus LockFile(string fileName, long offset, long length, IDokanFileInfo info);
		NtStatus UnlockFile(string fileName, long offset, long length, IDokanFileInfo info);
		NtStatus GetDiskFreeSpace(out long freeBytesAvailable, out long totalNumberOfBytes, out long totalNumberOfFreeBytes, IDokanFileInfo info);
		NtStatus GetVolumeInformation(out string volumeLabel, out FileSystemFeatures features, out string fileSystemName, out uint maximumComponentLength, IDokanFileInfo info);
		NtStatus GetFileSecurity(string fileName, out FileSystemSecurity? security, AccessControlSections sections, IDokanFileInfo info);
		NtStatus SetFileSecurity(string fileName, FileSystemSecurity security, AccessControlSections sections, IDokanFileInfo info);
		NtStatus Mounted(string mountPoint, IDokanFileInfo info);
		NtStatus Unmounted(IDokanFileInfo info);
		NtStatus FindStreams(string fileName, out IList<FileInformation> streams, IDokanFileInfo info);
	}

	/// <summary>The state of one open handle, handed to every call made through it.</summary>
	public interface IDokanFileInfo
	{
		object? Context { get; set; }
		bool IsDirectory { get; set; }
		bool DeletePending { get; }
		bool WriteToEndOfFile { get; }
	}

	/// <summary>Windows NTSTATUS codes.</summary>
	public enum NtStatus : long
	{
		/// <summary>
		/// Only the status codes listed below are defined here, while DokanNet's NtStatus enum has
		/// many more.
		/// </summary>
		Success = 0,
		DeviceBusy = 0x80000011,
		NotImplemented = 0xC0000002,
		InvalidHandle = 0xC0000008,
		InvalidParameter = 0xC000000D,
		AccessDenied = 0xC0000022,
		ObjectNameInvalid = 0xC0000033,
		ObjectNameNotFound = 0xC0000034,
		ObjectNameCollision = 0xC0000035,
		ObjectPathNotFound = 0xC000003A,
		SharingViolation = 0xC0000043,
		DeletePending = 0xC0000056,
		DiskFull = 0xC000007F,
		InternalError = 0xC00000E5,
		DirectoryNotEmpty = 0xC0000101,
	}

	/// <summary>Windows file access rights.</summary>
	[Flags]
	public enum FileAccess : long
	{
		ReadData = 0x1,
		WriteData = 0x2,
		AppendData = 0x4,
		ReadExtendedAttributes = 0x8,
		WriteExtendedAttributes = 0x10,
		DeleteChild = 0x40,
		ReadAttributes = 0x80,
		WriteAttributes = 0x100,
		Delete = 0x10000,
		ReadPermissions = 0x20000,
		ChangePermissions = 0x40000,
		SetOwnership = 0x80000,
		Synchronize = 0x100000,
		GenericAll = 0x10000000,
		GenericWrite = 0x40000000,
		GenericRead = 0x80000000,
	}

	public struct FileInformation
	{
		public string FileName { get; set; }
		public FileAttributes Attributes { get; set; }
		public DateTime? CreationTime { get; set; }
		public DateTime? LastAccessTime { get; set; }
		public DateTime? LastWriteTime { get; set; }
		public long Length { get; set; }
	}

	[Flags]
	public enum FileSystemFeatures : uint
	{
		CasePreservedNames = 0x2,
		UnicodeOnDisk = 0x4,
		SupportsRemoteStorage = 0x100,
		ReadOnlyVolume = 0x80000,
	}

	[Flags]
	public enum DokanOptions : long
	{
		CurrentSession = 1,
		AltStream = 2,
	}
}

namespace DokanNet.Logging
{
	/// <summary>
	/// This interface declares no members, whereas DokanNet's ILogger has logging methods such as
	/// Debug, Info, Warn, Error and Fatal.
	/// </summary>
	public interface ILogger;

	public sealed class NullLogger : ILogger;
}
