/*
 * Runs the background provider that mounts cloud Drives as Windows drive letters through Dokan and
 * answers commands from a client process. The constructor restores saved activity, drive letters
 * and connections from JSON files in the data directory, then reopens the change journal, drafts,
 * metadata, cache and upload queue. ExecuteAsync handles commands under the single-slot operations
 * semaphore, and the mount commands mostly just change a DriveLink's wishes and wake it. Each link
 * has its own worker, RunLinkAsync, which reconciles those wishes against the mount dictionaries
 * and periodically syncs the mounted volumes. PollAsync starts the workers, then refreshes the
 * Drive list every five seconds or ends the session when signed out. Each locked section
 * republishes an immutable status snapshot, which Status reads without the lock.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using DokanNet;
using DokanNet.Logging;
namespace Spools.Windows.Provider;

internal sealed partial class ProviderHost : IAsyncDisposable
{
	/// <summary>
	/// Shared five-second cadence: the poll timer, each link's sync interval and the back-off
	/// before a restored connection or proxy is retried all use it.
	/// </summary>
	private static readonly TimeSpan RetryInterval = TimeSpan.FromSeconds(5);
	private readonly ClientConfiguration configuration;
	private readonly DesktopApi api;
	private readonly BlockCache cache;
	private readonly UploadQueue uploads;
	private readonly LocalReplica replica;
	private readonly NamespaceJournal changes;
	private readonly ContentDraftStore drafts;
	private readonly WindowsMetadata metadata;
	/// <summary>
	/// Per-Drive state of an unsent-changes save or discard. It is concurrent because the recovery
	/// tasks in StartRecovery write it from the thread pool, and Status reads it, without holding
	/// operations.
	/// </summary>
	private readonly ConcurrentDictionary<string, RecoveryState> recoveries = new();
	/// <summary>
	/// Recovery saves, discards and deleted-item sweeps are added here so DisposeAsync can wait for
	/// all of them.
	/// </summary>
	private readonly List<Task> recoveryTasks = [];
	/// <summary>
	/// Latest RecoverDeletedAsync sweep per Drive, so SyncDriveAsync starts another only after the
	/// previous one has completed.
	/// </summary>
	private readonly Dictionary<string, Task> deletedRecoveries = [];
	/// <summary>
	/// Set by a transient failure in RefreshDrivesAsync and cleared by ApplyDrives. While set,
	/// every Drive reports offline, drive syncing is skipped and ConnectionError returns only
	/// discoveryError.
	/// </summary>
	private bool discoveryOffline;
	private string? discoveryError;
	private readonly Dokan dokan = new(new NullLogger());
	/// <summary>
	/// Single-slot lock guarding the dictionaries, link fields and error strings below.
	/// SemaphoreSlim is not reentrant, so code already holding it must never call Locked or
	/// LockedAsync.
	/// </summary>
	private readonly SemaphoreSlim operations = new(1, 1);
	/// <summary>
	/// Live main mounts keyed by Drive id; a Drive is connected exactly when it has an entry here.
	/// </summary>
	private readonly Dictionary<string, MountedDrive> mounts = [];
	/// <summary>
	/// Live proxy mounts, keyed by the id of the original Drive they shadow.
	/// </summary>
	private readonly Dictionary<string, MountedDrive> proxyMounts = [];
	/// <summary>
	/// Persisted letter per Drive id, plus per id + ":proxies" for proxy mounts; each value is a
	/// single letter from D to Z, and no two keys share a letter.
	/// </summary>
	private readonly Dictionary<string, string> driveLetters = [];
	/// <summary>
	/// Letters reserved by connects in flight, keyed like driveLetters, so FreeLetter does not hand
	/// the same letter to two concurrent connects before either is saved.
	/// </summary>
	private readonly Dictionary<string, char> pendingLetters = [];
	/// <summary>
	/// Drives to reconnect automatically. After startup it is swapped for a new set only after the
	/// matching file has been written, so memory never gets ahead of the file.
	/// </summary>
	private HashSet<string> connectedDrives = [];
	/// <summary>
	/// Drives whose proxies reconnect automatically; always a subset of connectedDrives after the
	/// constructor.
	/// </summary>
	private HashSet<string> connectedProxies = [];
	private readonly Dictionary<string, DriveLink> links = [];
	/// <summary>
	/// Counter stamped into DriveLink.Requested on every change of wishes; a link is settled once
	/// its Settled value reaches that stamp.
	/// </summary>
	private long requests;
	/// <summary>
	/// Links created before PollAsync get no worker. From then on, Link starts one immediately with
	/// this token.
	/// </summary>
	private CancellationToken workerToken;
	private bool workersStarted;
	public bool Stopping { get; private set; }
	/// <summary>
	/// Newest-first history capped at 100 entries, persisted to activity.json on each Record.
	/// </summary>
	private readonly List<Activity> activity = [];
	private string? activityError;
	/// <summary>
	/// True when the saved history could not be read; saving is then skipped so the unreadable file
	/// is left on disk untouched.
	/// </summary>
	private bool activityReadFailed;
	private Drive[] drives = [];
	/// <summary>
	/// Status message priority in Publish is commandError, then pollError, then ConnectionError,
	/// then activityError.
	/// </summary>
	private string? commandError;
	private string? pollError;
	/// <summary>
	/// Previous ConnectionError result, used by PollAsync to record "Connection recovered." only on
	/// the transition from an error to none.
	/// </summary>
	private string? lastConnectionError;
	/// <summary>
	/// Set by StopAsync to refuse new commands and block new connects while Drives are being
	/// disconnected; reset if a disconnect fails.
	/// </summary>
	private bool closing;
	private CancellationTokenSource? signInCancellation;
	private Task? signIn, signInObserver;
	/// <summary>
	/// Snapshot replaced by Publish through Volatile.Write and read through Volatile.Read, so
	/// readers never see a partly built record.
	/// </summary>
	private ProviderStatus status;
	/// <summary>
	/// Overlays live values on the last published snapshot: cache counters, the 100 newest entries
	/// merged from host and replica activity, uploads with quota pauses applied, storage for each
	/// distinct organization of the known Drives (empty when signed out), and change status
	/// annotated with any recovery state for the same Drive.
	/// </summary>
	public ProviderStatus Status => Volatile.Read(in status) with
	{
		CacheBytes = cache.Bytes,
		DownloadedBytes = cache.DownloadedBytes,
		Activity = [.. Volatile.Read(in status).Activity.Concat(replica.Activity).OrderByDescending(item => item.Time).Take(100)],
		Uploads = UploadStatuses(),
		RecoveredFiles = changes.RecoveredFiles,
		Storage = api.SignedIn ? [.. Volatile.Read(in drives).Select(drive => drive.OrganizationId).Distinct()
		.Select(organization => replica.GetUsage(organization) is { } usage
		? new OrganizationStorage(organization, usage.UsedBytes, usage.LimitBytes) : null)
		.OfType<OrganizationStorage>()] : [],
		Changes = [.. changes.Status.Select(change => recoveries.TryGetValue(change.DriveId, out var recovery) ? change with
		{
			Recovering = recovery.Running,
			RecoveryPath = recovery.Path,
			RecoveryError = recovery.Error
		} : change)]
	};
	/// <summary>
	/// Uploads whose id appears in the journal's storage-full map are shown as quotaPaused with a
	/// fixed message and no retry time; all others pass through unchanged.
	/// </summary>
	private UploadStatus[] UploadStatuses()
	{
		var paused = changes.StorageFullUploads;
		return [.. uploads.Status.Select(upload => !paused.ContainsKey(upload.Id) ? upload : upload with
		{
			State = "quotaPaused",
			Error = "Storage full. Free up space or upgrade the plan, then retry.",
			RetryAt = null
		})];
	}

	/// <summary>
	/// Load order matters: letters are read before connections because each connected id must
	/// already own a saved letter, and a proxy connection needs letters for both id and id +
	/// ":proxies". A bad activity file is tolerated, while a malformed letters or connections file
	/// throws InvalidDataException and stops startup rather than reassigning letters.
	/// </summary>
	public ProviderHost(ClientConfiguration configuration)
	{
		this.configuration = configuration;
		var activityPath = Path.Combine(configuration.DataDirectory, "activity.json");
		if (File.Exists(activityPath))
		{
			try
			{
				Activity[]? loaded = JsonSerializer.Deserialize<Activity[]>(File.ReadAllText(activityPath), ClientConfiguration.Json);
				// The whole file is rejected if it is null, holds more than 100 entries, or any
				// entry is null, has a blank message or a default time.
				if (loaded is null || loaded.Length > 100 || loaded.Any(item => item is null || string.IsNullOrWhiteSpace(item.Message) || item.Time == default))
					throw new JsonException("Invalid activity entries.");
				activity.AddRange(loaded);
			}
			catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
			{
				activityReadFailed = true;
				activityError = "Could not read Activity history. The saved file has been retained: " + exception.Message;
				ClientLog.Write(configuration, "activity_load_failed", new { errorType = exception.GetType().Name });
			}
		}
		var driveLettersPath = Path.Combine(configuration.DataDirectory, "drive-letters.json");
		if (File.Exists(driveLettersPath))
		{
			try
			{
				using var document = JsonDocument.Parse(File.ReadAllText(driveLettersPath));
				if (document.RootElement.ValueKind != JsonValueKind.Object) throw new JsonException();
				HashSet<string> assigned = [];
				foreach (JsonProperty property in document.RootElement.EnumerateObject())
				{
					if (string.IsNullOrWhiteSpace(property.Name) || property.Value.ValueKind != JsonValueKind.String) throw new JsonException();
					var letter = property.Value.GetString();
					// Rejects values that are not one letter from D to Z and rejects reuse: for
					// {"a":"E","b":"E"} the second Add to assigned fails and the file is refused.
					if (letter is not { Length: 1 } || letter[0] is < 'D' or > 'Z' || !assigned.Add(letter) || !driveLetters.TryAdd(property.Name, letter))
						throw new JsonException();
				}
			}
			catch (JsonException exception)
			{
				throw new InvalidDataException($"Invalid saved Drive letters in {driveLettersPath}. Restore this file before starting Spools; letters will not be reassigned automatically.", exception);
			}
		}
		var connectionsPath = Path.Combine(configuration.DataDirectory, "connected-drives.json");
		if (File.Exists(connectionsPath))
		{
			try
			{
				// Each saved id must be non-blank, must already have a letter and must not repeat.
				foreach (var id in JsonSerializer.Deserialize<string[]>(File.ReadAllText(connectionsPath)) ?? throw new JsonException())
					if (string.IsNullOrWhiteSpace(id) || !driveLetters.ContainsKey(id) || !connectedDrives.Add(id)) throw new JsonException();
			}
			catch (JsonException exception)
			{
				throw new InvalidDataException($"Invalid saved connections in {connectionsPath}. Restore this file before starting Spools.", exception);
			}
		}
		var proxyConnectionsPath = Path.Combine(configuration.DataDirectory, "connected-proxies.json");
		if (File.Exists(proxyConnectionsPath))
		{
			try
			{
				foreach (var id in JsonSerializer.Deserialize<string[]>(File.ReadAllText(proxyConnectionsPath)) ?? throw new JsonException())
					if (string.IsNullOrWhiteSpace(id) || !driveLetters.ContainsKey(id) || !driveLetters.ContainsKey(id + ":proxies") || !connectedProxies.Add(id)) throw new JsonException();
			}
			catch (JsonException exception)
			{
				throw new InvalidDataException($"Invalid saved proxy connections in {proxyConnectionsPath}. Restore this file before starting Spools.", exception);
			}
		}
		// A proxy connection only counts when its Drive connection is saved too. The links armed
		// here have no workers yet; their signals stay raised until PollAsync starts the workers.
		connectedProxies.IntersectWith(connectedDrives);
		ArmSavedConnections();
		api = new(configuration);
		changes = new NamespaceJournal(configuration).Load();
		drafts = new ContentDraftStore(configuration);
		drafts.Load();
		metadata = new WindowsMetadata(configuration);
		metadata.Load();
		// The metadata store and the draft store receive the same set: node ids of pending
		// commands that carry file contents.
		metadata.RecoverOwnership(changes.Status.SelectMany(change => changes.Commands(change.DriveId)).Where(command => command.HasContents).Select(command => command.Node.Id).ToHashSet());
		drafts.RecoverOwnership(changes.Status.SelectMany(change => changes.Commands(change.DriveId)).Where(command => command.HasContents).Select(command => command.Node.Id).ToHashSet());
		// Any content command whose draft exists but is not sealed pauses that Drive's changes, so
		// interrupted copies are never uploaded without the user resuming.
		foreach (var change in changes.Status)
		{
			if (changes.Commands(change.DriveId).Any(command =>
			{
				if (!command.HasContents) return false;
				var draft = drafts.Find(command.Node.Id);
				return draft is not null && !draft.Sealed;
			}))
				changes.Pause(change.DriveId, "An interrupted file copy has recovered bytes. Copy them to a local folder to inspect them. Resume changes uploads the recovered file as it is, even if the copy was incomplete.",
					"incomplete_copy");
		}
		// Without a session, every Drive's changes are paused and the cached replica is cleared,
		// so drives stays empty until sign-in.
		if (!api.SignedIn) changes.PauseAll("Sign in and resume pending Drive changes explicitly.", "session_ended");
		replica = new(configuration);
		if (api.SignedIn) drives = replica.LoadDrives();
		else replica.Clear();
		if (api.SignedIn)
		{
			// Pending changes for a Drive that is missing from the saved list or lacks edit or
			// manage permission are paused.
			foreach (var change in changes.Status.Where(change => !drives.Any(drive => drive.Id == change.DriveId
				&& drive.Permission is "edit" or "manage")))
				changes.Pause(change.DriveId, "Restore edit access and resume pending Drive changes explicitly.", "saved_access_unavailable");
		}
		cache = new(configuration, api);
		uploads = new(configuration, api, cache);
		uploads.Load();
		// Unlike the node-id sets above, the upload queue receives command ids of content
		// commands.
		uploads.RecoverMountedJobs(changes.Status.SelectMany(change => changes.Commands(change.DriveId)).Where(command => command.HasContents).Select(command => command.Id).ToHashSet());
		var cacheLimitPath = Path.Combine(configuration.DataDirectory, "cache-limit.txt");
		// The limit is parsed with the invariant culture; a malformed file makes long.Parse throw
		// from the constructor.
		if (File.Exists(cacheLimitPath)) cache.SetBudget(long.Parse(File.ReadAllText(cacheLimitPath), CultureInfo.InvariantCulture));
		status = new(api.SignedIn, false, null, [], 0, cache.Budget, 0, [], Environment.ProcessId, uploads.Status, changes.Status, null, null);
		Record("Spools background provider started.");
		Publish();
	}

	/// <summary>
	/// Inserts at the front and trims the oldest entry past 100. The history file is rewritten on
	/// every call unless the read failed; a save error becomes activityError and a later successful
	/// save clears it. The message is logged either way.
	/// </summary>
	private void Record(string message)
	{
		activity.Insert(0, new(DateTimeOffset.Now, message, "changes", null));
		if (activity.Count > 100) activity.RemoveAt(activity.Count - 1);
		if (!activityReadFailed) try { SaveSettings("activity.json", activity); activityError = null; }
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { activityError = "Could not save Activity history: " + exception.Message; ClientLog.Write(configuration, "activity_save_failed", new { errorType = exception.GetType().Name }); }
		ClientLog.Write(configuration, "activity", new { message });
	}

	// Atomic, durable overwrite of a small JSON metadata file (write to .tmp, flush, rename over the target).
	// The destination file is replaced by a complete file, or not at all — never a truncated/empty one.
	private void SaveSettings(string name, object value)
	{
		// FileMode.Create overwrites any leftover .tmp from an interrupted earlier save before the
		// rename.
		var path = Path.Combine(configuration.DataDirectory, name);
		using (var stream = new FileStream(path + ".tmp", FileMode.Create, System.IO.FileAccess.Write, FileShare.None))
		{
			JsonSerializer.Serialize(stream, value);
			stream.Flush(true);
		}
		File.Move(path + ".tmp", path, true);
	}

	/// <summary>
	/// Proxy and Drive sets are each written only if removing the ids changes them, and the field
	/// is swapped only after the write, so a failed save leaves file and memory as they were.
	/// Clearing Restored makes a later connect failure for these links count as user-started, so it
	/// gives up instead of retrying.
	/// </summary>
	private void ForgetConnections(IEnumerable<string> ids)
	{
		var forgotten = ids.ToArray();
		var requestedProxies = new HashSet<string>(connectedProxies);
		requestedProxies.ExceptWith(forgotten);
		if (!requestedProxies.SetEquals(connectedProxies)) SaveSettings("connected-proxies.json", requestedProxies);
		connectedProxies = requestedProxies;
		var requested = new HashSet<string>(connectedDrives);
		requested.ExceptWith(forgotten);
		if (!requested.SetEquals(connectedDrives)) SaveSettings("connected-drives.json", requested);
		connectedDrives = requested;
		foreach (var id in forgotten) if (links.TryGetValue(id, out var link)) link.Restored = link.ProxyRestored = false;
	}

	/// <summary>
	/// Only restored links that still want a mount, have none yet and carry an error count, plus
	/// any sync error. For example, a restored link whose saved letter is taken contributes its
	/// "letter is occupied" message; all messages are joined with spaces.
	/// </summary>
	private string? ConnectionError()
	{
		if (discoveryOffline) return discoveryError;
		string[] errors = [
			.. links.Values.Where(link => link.Want && link.Restored && !mounts.ContainsKey(link.Id) && link.Error is not null).Select(link => link.Error!),
			.. links.Values.Where(link => link.WantProxies && link.ProxyRestored && !proxyMounts.ContainsKey(link.Id) && link.ProxyError is not null).Select(link => link.ProxyError!),
			.. links.Values.Where(link => link.SyncError is not null).Select(link => link.SyncError!)];
		return errors.Length > 0 ? string.Join(" ", errors) : null;
	}

	/// <summary>
	/// Pending means a request newer than the last settled one. The &amp;&amp; in the second test
	/// binds tighter than ||, so "disconnecting" means the worker is removing it, or a pending
	/// request no longer wants a mount that still exists. A settled link that wants a mount but has
	/// none, such as a restored link waiting out its retry, reports "waiting".
	/// </summary>
	private static string DriveState(DriveLink? link, bool mounted)
	{
		var pending = link is not null && link.Requested > link.Settled;
		if (link?.Activity == "connecting" || pending && link.Want && !mounted) return "connecting";
		if (link?.Activity == "disconnecting" || (pending && !link.Want) && mounted) return "disconnecting";
		if (mounted) return "connected";
		return link is not { Want: true } ? "disconnected" : "waiting";
	}

	/// <summary>
	/// Builds a complete snapshot from state guarded by operations; every locked section calls it
	/// in its finally block. Per Drive, the error shown prefers the connect error, then the proxy
	/// error, then the sync error, and offline comes from discovery or the volume itself.
	/// </summary>
	private void Publish() => Volatile.Write(ref status, new(
		api.SignedIn, signIn is not null && !signIn.IsCompleted, commandError ?? pollError ?? ConnectionError() ?? activityError,
		[.. drives.Select(drive =>
		{
			links.TryGetValue(drive.Id, out var link);
			mounts.TryGetValue(drive.Id, out var mount);
			proxyMounts.TryGetValue(drive.Id, out var proxyMount);
			return new DriveStatus(drive, mount?.Path, link is { Want: true } && mount is null, discoveryOffline || (mount?.Volume.Offline ?? false),
				proxyMount?.Path, proxyMount?.Volume.ProxyCollisions ?? 0, link is { WantProxies: true } && proxyMount is null,
				proxyMount?.Volume.ProxyStatus, DriveState(link, mount is not null), link?.Error ?? link?.ProxyError ?? link?.SyncError, link?.Settled ?? 0,
				link?.Activity == "proxies");
		})],
		cache.Bytes, cache.Budget, cache.DownloadedBytes, [.. activity], Environment.ProcessId, uploads.Status, changes.Status, null, null));

	/// <summary>
	/// Runs the action under operations, then always republishes and releases, even when the action
	/// throws; the exception still reaches the caller.
	/// </summary>
	private async Task<T> Locked<T>(Func<T> action)
	{
		await operations.WaitAsync();
		var held = Stopwatch.GetTimestamp();
		try
		{
			return action();
		}
		finally
		{
			Publish();
			Leave(held, nameof(Locked));
		}
	}

	private Task Locked(Action action) => Locked(() =>
	{
		action();
		return 0;
	});

	/// <summary>
	/// Releases first and only then logs holds of 250 ms or more, so logging never extends the
	/// hold.
	/// </summary>
	private void Leave(long held, string where)
	{
		var duration = Stopwatch.GetElapsedTime(held);
		operations.Release();
		if (duration >= TimeSpan.FromMilliseconds(250)) ClientLog.Write(configuration, "operations_held", new { where, milliseconds = (long)duration.TotalMilliseconds });
	}

	/// <summary>
	/// Keeps the lock across every await in the action, so the action must not call Locked or
	/// LockedAsync itself.
	/// </summary>
	private async Task LockedAsync(Func<Task> action)
	{
		await operations.WaitAsync();
		var held = Stopwatch.GetTimestamp();
		try
		{
			await action();
		}
		finally
		{
			Publish();
			Leave(held, nameof(LockedAsync));
		}
	}

	/// <summary>
	/// "status" bypasses the lock. Every other command first passes a locked shutdown check that
	/// also clears the previous commandError. Any exception, including that refusal, becomes the
	/// reply's failure text, commandError and an activity entry, and the reply still carries a
	/// fresh Status. Handlers that do network or disk work take the lock only to read state and act
	/// outside it.
	/// </summary>
	public async Task<ProviderReply> ExecuteAsync(ProviderCommand command, CancellationToken cancellationToken = default)
	{
		if (command.Action == "status") return new(Status, null, null, null, false);
		string? url = null, failure = null;
		UploadDestination[]? destinations = null;
		var updateBlocked = false;
		long? request = null;
		try
		{
			await Locked(() =>
			{
				if (closing || Stopping || cancellationToken.IsCancellationRequested) throw new InvalidOperationException("Spools is stopping.");
				commandError = null;
			});
			switch (command.Action)
			{
				// Only one sign-in may run at a time. The completion is handed to
				// ObserveSignInAsync, which is started but not awaited here; the browser URL goes
				// back to the client.
				case "signIn":
					url = await Locked(() =>
					{
						if (api.SignedIn || signIn is { IsCompleted: false }) throw new InvalidOperationException("Sign-in is already active.");
						signInCancellation?.Dispose();
						signInCancellation = new();
						var started = api.BeginSignIn(signInCancellation.Token);
						var browserUrl = started.Url;
						signIn = started.Completion;
						signInObserver = ObserveSignInAsync(signIn);
						Record("Waiting for browser sign-in.");
						return browserUrl;
					});
					break;
				case "cancelSignIn":
					await LockedAsync(CancelSignInAsync);
					break;
				case "refresh":
					await RefreshDrivesAsync();
					break;
				// Saving unsent contents requires the Drive to be fully disconnected and no longer
				// wanted, with no save already running and at least one content command pending.
				case "exportUnsent":
					await Locked(() =>
					{
						var id = command.DriveId ?? throw new ArgumentException("Choose a Drive to recover.");
						if (mounts.ContainsKey(id) || connectedDrives.Contains(id) || links.TryGetValue(id, out var link) && link.Want)
							throw new IOException("Disconnect this Drive before saving its unsent changes.");
						if (recoveries.TryGetValue(id, out var current) && current.Running) throw new IOException("Unsent changes are already being saved.");
						if (!changes.Commands(id).Any(item => item.HasContents)) throw new IOException("This Drive has no unsent file contents.");
						StartRecovery(id);
					});
					break;
				// Discarding needs a finished save with a recovery path; StartRecovery given that
				// path runs the verify-and-discard branch instead of saving again.
				case "discardRecovered":
					await Locked(() =>
					{
						var id = command.DriveId ?? throw new ArgumentException("Choose a Drive to discard.");
						if (mounts.ContainsKey(id) || connectedDrives.Contains(id) || links.TryGetValue(id, out var link) && link.Want)
							throw new IOException("Disconnect this Drive before discarding its recovered changes.");
						if (!recoveries.TryGetValue(id, out var current) || current.Running || current.Path is null)
							throw new IOException("Save unsent changes before discarding them.");
						StartRecovery(id, current.Path);
					});
					break;
				case "retryMountedUpload":
					// The Drive is looked up outside the lock so the handler can wait up to 60 s
					// for a pending connect; the locked section below checks again because state
					// may have changed during the wait.
					var quotaRecovery = command.UploadId is { } quotaId && changes.StorageFullUploads.TryGetValue(quotaId, out var quotaDrive) ? quotaDrive : null;
					if (quotaRecovery is not null) await WaitForConnectionAsync(quotaRecovery);
					var (volume, commandId) = await Locked(() =>
					{
						if (command.UploadId is not { } id || !changes.StorageFullUploads.TryGetValue(id, out var quotaDrive))
							throw new IOException("Upload is not paused for storage capacity.");
						if (!api.SignedIn || !drives.Any(drive => drive.Id == quotaDrive && drive.Permission is "edit" or "manage") || !mounts.ContainsKey(quotaDrive))
							throw new UnauthorizedAccessException("Connect the Drive with edit access before retrying.");
						return (mounts[quotaDrive].Volume, id);
					});
					await volume.RetryStorageFullAsync(commandId);
					break;
				case "restore":
					var (restoreDrive, restoreVolume) = await Locked(() => {
						var drive = drives.SingleOrDefault(drive => drive.Id == command.DriveId);
						if (!api.SignedIn || drive is null || drive.Permission is not ("edit" or "manage"))
							throw new UnauthorizedAccessException("Sign in with edit access to restore this item.");
						return (drive, mounts.GetValueOrDefault(drive.Id)?.Volume);
					});
					// An unmounted Drive gets a temporary volume that is bootstrapped before the
					// restore, while a mounted one is used as it is.
					var volumeForRestore = restoreVolume ?? new DriveVolume(restoreDrive, api, cache, replica, changes, drafts, uploads, metadata);
					if (restoreVolume is null) await volumeForRestore.BootstrapAsync();
					volumeForRestore.Restore(command.NodeId ?? throw new ArgumentException("Choose an item to restore."));
					break;
				case "dismissRecovered":
					await Locked(() => changes.DismissRecovered(command.UploadId ?? throw new ArgumentException("Choose a recovered file.")));
					break;
				// Order matters: wait for the connection, resume drafts outside the lock, and only
				// then retry the journal and drop the recovery state.
				case "retryChanges":
					var resuming = command.DriveId ?? throw new ArgumentException("Choose a Drive.");
					await WaitForConnectionAsync(resuming);
					var resumeVolume = await Locked(() =>
					{
						if (recoveries.TryGetValue(resuming, out var recovery) && recovery.Running) throw new IOException("Wait for recovery to finish before resuming changes.");
						if (!api.SignedIn || !drives.Any(drive => drive.Id == resuming && drive.Permission is "edit" or "manage"))
							throw new UnauthorizedAccessException("Sign in with edit access to resume these changes.");
						return mounts.GetValueOrDefault(resuming)?.Volume ?? throw new IOException("Connect the Drive before resuming its changes.");
					});
					await resumeVolume.ResumeDraftsAsync();
					await Locked(() => { changes.Retry(resuming); recoveries.TryRemove(resuming, out _); });
					break;
				case "useServerVersion":
					await (await Locked(() =>
					{
						if (!api.SignedIn) throw new UnauthorizedAccessException("Sign in before fetching the server version.");
						var drive = drives.SingleOrDefault(drive => drive.Id == command.DriveId) ?? throw new IOException("Drive access is unavailable.");
						return mounts.GetValueOrDefault(drive.Id)?.Volume ?? new DriveVolume(drive, api, cache, replica, changes, drafts, uploads, metadata);
					})).UseServerVersionAsync();
					break;
				case "uploadDestinations":
					var destinationDrive = await Locked(() =>
					{
						if (!api.SignedIn) throw new UnauthorizedAccessException("Sign in before choosing an upload destination.");
						return drives.SingleOrDefault(drive => drive.Id == command.DriveId) ?? throw new IOException("Drive unavailable.");
					});
					// The Drive is resolved under the lock, but the destinations request runs
					// after it is released.
					destinations = await uploads.GetDestinationsAsync(destinationDrive);
					break;
				case "upload":
					var sourceDrive = await Locked(() =>
					{
						if (!api.SignedIn) throw new UnauthorizedAccessException("Sign in before uploading.");
						return drives.SingleOrDefault(drive => drive.Id == command.DriveId) ?? throw new IOException("Drive unavailable.");
					});
					await uploads.EnqueueAsync(sourceDrive, command.SourcePath ?? throw new ArgumentException("Choose a file or folder."), command.ParentId);
					break;
				// Retrying needs a session, while cancelling or dismissing an upload does not.
				case "retryUpload":
					await Locked(() =>
					{
						if (!api.SignedIn) throw new UnauthorizedAccessException("Sign in before retrying uploads.");
						uploads.Control(command.UploadId ?? throw new ArgumentException("Choose an upload."), command.Action);
					});
					break;
				case "cancelUpload":
				case "dismissUpload":
					await Locked(() => uploads.Control(command.UploadId ?? throw new ArgumentException("Choose an upload."), command.Action));
					break;
				// The returned request stamp lets the client match it against the Drive's settled
				// stamp in the status.
				case "mount":
					request = await Locked(() => RequestConnection(command.DriveId, true));
					break;
				case "unmount":
					request = await Locked(() => RequestConnection(command.DriveId, false));
					break;
				case "mountProxies":
					request = await Locked(() => RequestProxies(command.DriveId, true));
					break;
				case "unmountProxies":
					request = await Locked(() => RequestProxies(command.DriveId, false));
					break;
				case "cacheLimit":
					await Locked(() =>
					{
						cache.SetBudget(command.CacheBytes ?? throw new ArgumentException("Choose a cache limit."));
						// Writes the budget the cache ended up with, not the raw requested value;
						// the constructor parses this file back at startup.
						File.WriteAllText(Path.Combine(configuration.DataDirectory, "cache-limit.txt"), cache.Budget.ToString(CultureInfo.InvariantCulture));
						Record("Cache limit updated.");
					});
					break;
				case "clearCache":
					await Locked(() => { cache.Clear(); Record("Downloaded cache cleared."); });
					break;
				case "signOut":
					await SignOutAsync();
					break;
				case "checkUpdate":
					// Reports whether an update would be blocked because some main or proxy mount
					// has open files.
					updateBlocked = await Locked(() => mounts.Values.Concat(proxyMounts.Values).Any(mount => mount.FileSystem.HasOpenFiles));
					break;
				case "stopForUpdate":
				case "stop":
					// Async methods cannot take ref parameters, so the box carries the blocked
					// flag out of StopAsync even when it throws.
					var blocked = new StrongBox<bool>();
					try { await StopAsync(command.Action == "stopForUpdate", blocked); }
					finally { updateBlocked = blocked.Value; }
					break;
				default:
					throw new ArgumentException("Unknown provider command.");
			}
		}
		catch (Exception exception)
		{
			failure = exception.Message;
			await Locked(() =>
			{
				commandError = failure;
				Record("Action failed: " + failure);
			});
		}
		return new(Status, url, failure, destinations, updateBlocked, request);
	}

	/// <summary>
	/// Polls every 50 ms for at most 60 s while the link wants a mount, has no error, is not
	/// mounted and the session holds. On timeout it returns quietly and leaves the caller's locked
	/// check to fail.
	/// </summary>
	private async Task WaitForConnectionAsync(string id)
	{
		var timer = Stopwatch.StartNew();
		while (timer.Elapsed < TimeSpan.FromSeconds(60) && await Locked(() =>
		{
			var link = links.GetValueOrDefault(id);
			return link is { Want: true, Error: null } && !mounts.ContainsKey(link.Id) && api.SignedIn;
		})) await Task.Delay(50);
	}

	/// <summary>
	/// A connect clears the back-off and the last error. A disconnect first forgets the saved
	/// connection, which may throw and leave the link unchanged, then drops both wishes and cancels
	/// any connect in flight. Either way the link gets a new request stamp and its worker is woken.
	/// </summary>
	private long RequestConnection(string? id, bool connect)
	{
		if (id is null) throw new ArgumentException("Choose a Drive.");
		var link = Link(id);
		if (connect)
		{
			if (!api.SignedIn || !drives.Any(drive => drive.Id == id)) throw new IOException("Drive is unavailable. Refresh the Drive list.");
			if (recoveries.TryGetValue(id, out var recovery) && recovery.Running) throw new IOException("Wait for unsent changes to finish saving before connecting this Drive.");
			link.Want = true;
			link.RetryAt = 0;
			link.Error = null;
		}
		else
		{
			ForgetConnections([id]);
			link.Want = link.WantProxies = false;
			link.Error = link.ProxyError = link.ReportedError = null;
			link.Connecting?.Cancel();
		}
		link.Requested = ++requests;
		Wake(link);
		return link.Requested;
	}

	/// <summary>
	/// Proxies can only be requested while the original Drive is mounted; turning them off removes
	/// only the saved proxy connection.
	/// </summary>
	private long RequestProxies(string? id, bool connect)
	{
		if (id is null) throw new ArgumentException("Choose a Drive.");
		var link = Link(id);
		if (connect)
		{
			if (!mounts.ContainsKey(id)) throw new IOException("Connect the original Drive before its proxies.");
			link.WantProxies = true;
			link.ProxyRetryAt = 0;
			link.ProxyError = null;
		}
		else
		{
			var requestedProxies = new HashSet<string>(connectedProxies);
			requestedProxies.Remove(id);
			if (!requestedProxies.SetEquals(connectedProxies)) SaveSettings("connected-proxies.json", requestedProxies);
			connectedProxies = requestedProxies;
			link.WantProxies = link.ProxyRestored = false;
			link.ProxyError = null;
		}
		link.Requested = ++requests;
		Wake(link);
		return link.Requested;
	}

	/// <summary>
	/// Creates links lazily; a worker starts immediately only once PollAsync has started workers.
	/// </summary>
	private DriveLink Link(string id)
	{
		if (links.TryGetValue(id, out var existing)) return existing;
		DriveLink created = new(id);
		links.Add(id, created);
		if (workersStarted) created.Worker = RunLinkAsync(created, workerToken);
		return created;
	}

	// Saved connections are armed at startup and again after a fresh sign-in, since ending a session
	// keeps them but disconnects every link.
	private void ArmSavedConnections()
	{
		foreach (var id in connectedDrives)
		{
			var link = Link(id);
			link.Want = link.Restored = true;
			link.WantProxies = link.ProxyRestored = connectedProxies.Contains(id);
			Wake(link);
		}
	}

	/// <summary>
	/// Raises the signal only when it is zero, so repeated wakes before the worker runs collapse
	/// into one reconcile pass.
	/// </summary>
	private static void Wake(DriveLink link)
	{
		if (link.Signal.CurrentCount == 0) link.Signal.Release();
	}

	private void WakeAll()
	{
		foreach (var link in links.Values) Wake(link);
	}

	/// <summary>
	/// A completion that is no longer the current signIn, for example after CancelSignInAsync
	/// cleared it, is ignored. On success, saved connections are armed under the lock and the Drive
	/// list is refreshed after it is released; a refresh failure is recorded rather than thrown.
	/// </summary>
	private async Task ObserveSignInAsync(Task completion)
	{
		Exception? failure = null;
		try { await completion; }
		catch (Exception exception) { failure = exception; }
		if (!await Locked(() =>
		{
			if (!ReferenceEquals(signIn, completion)) return false;
			signIn = null;
			if (failure is null)
			{
				Record("Signed in.");
				ArmSavedConnections();
				return true;
			}
			commandError = failure is OperationCanceledException ? "Sign-in was cancelled or timed out." : failure.Message;
			Record(commandError);
			return false;
		})) return;
		try
		{
			await RefreshDrivesAsync();
			uploads.Wake();
		}
		catch (Exception exception) { await Locked(() => { commandError = exception.Message; Record("Could not load Drives: " + exception.Message); }); }
	}

	/// <summary>
	/// Runs under the lock and waits there for the cancelled completion, logging only the exception
	/// type.
	/// </summary>
	private async Task CancelSignInAsync()
	{
		signInCancellation?.Cancel();
		var completion = signIn;
		signIn = null;
		if (completion is not null)
			try { await completion; } catch (Exception exception) { ClientLog.Write(configuration, "sign_in_cancelled", new { type = exception.GetType().Name }); }
	}

	/// <summary>
	/// Captures the Drive's commands once and marks recovery running before the task starts, so
	/// Running checks see it at once. The save branch writes a recovery copy and stores its path.
	/// The discard branch verifies the copy outside the lock, then under it rejects if the commands
	/// changed or the Drive got mounted, pauses before cleanup, clears the journal and retires
	/// drafts. Any failure is kept in RecoveryState.Error.
	/// </summary>
	private void StartRecovery(string id, string? discardPath = null)
	{
		var commands = changes.Commands(id);
		if (!commands.Any(command => command.HasContents)) return;
		recoveries[id] = new(true, discardPath);
		recoveryTasks.Add(Task.Run(async () =>
		{
			try
			{
				if (discardPath is null)
				{
					recoveries[id] = new(false, UnsentChanges.Save(configuration, id, commands, drafts));
					return;
				}
				if (!UnsentChanges.Verify(discardPath, id, commands, drafts)) throw new IOException("The recovery copy no longer matches these changes. Save unsent changes again before discarding.");
				// Takes the lock directly instead of through Locked because the cleanup awaits the
				// upload queue.
				await operations.WaitAsync();
				var held = Stopwatch.GetTimestamp();
				try
				{
					if (!changes.Commands(id).SequenceEqual(commands) || mounts.ContainsKey(id)) throw new IOException("Pending changes changed during verification. Save them again before discarding.");
					// Pausing before cleanup leaves the Drive paused with a retry message if any
					// later step throws.
					changes.Pause(id, "Recovered changes are being discarded. Retry discard if cleanup fails.", "recovered_discard");
					await uploads.PrepareRecoveredDiscardAsync(id, commands.Where(command => command.HasContents).Select(command => command.Id).ToHashSet());
					changes.Clear(id, "user_discard_recovered");
					foreach (var command in commands.Where(command => command.HasContents))
					{
						drafts.Retire(command.Node.Id);
						try { metadata.ForgetDraft(command.Node.Id); }
						catch (Exception exception) { Record("Recovered metadata cleanup will retry on restart: " + exception.Message); }
					}
					recoveries[id] = new(false, discardPath);
					Record("Discarded pending changes after verifying their Unsent Changes recovery copy. Server changes already applied remain.");
					uploads.Wake();
				}
				finally { Publish(); Leave(held, nameof(StartRecovery)); }
			}
			catch (Exception exception)
			{
				recoveries[id] = new(false, discardPath, exception.Message);
				// A logging failure is swallowed so the recorded error state is left in place.
				try { ClientLog.Write(configuration, "unsent_recovery_failed", new { driveId = id, errorType = exception.GetType().Name }); }
				catch (Exception) { }
			}
		}));
	}

	/// <summary>
	/// Lists the Drives and storage usage of each organization. A transient failure keeps the last
	/// list and marks discovery offline; 401, 403 and 404 reach the caller.
	/// </summary>
	private async Task RefreshDrivesAsync()
	{
		List<Drive> next = [];
		try
		{
			// Usage is saved per organization as soon as it is read, but the Drive list is applied
			// only when every organization succeeded. Errors other than the transient ones leave
			// discovery state untouched and reach the caller.
			foreach (var organization in (await api.GetAsync<OrganizationsResponse>("/api/organizations")).Organizations ?? [])
			{
				var storage = "/api/organizations/" + Uri.EscapeDataString(organization.Id) + "/storage";
				next.AddRange((await api.GetAsync<DrivesResponse>(storage + "/desktop/drives")).Drives);
				if ((await api.GetAsync<UsageResponse>(storage + "/usage")).Usage is { } usage) replica.SaveUsage(organization.Id, usage);
			}
		}
		catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or ApiException { Status: 408 or 429 or >= 500 })
		{
			await Locked(() =>
			{
				discoveryOffline = true;
				discoveryError = "Spools is offline. Drives reconnect when the connection returns: " + exception.Message;
			});
			return;
		}
		await Locked(() => ApplyDrives([.. next]));
	}

	/// <summary>
	/// Runs under the lock with the complete new list. Mounted Drives that vanished are disabled at
	/// once, and their links lose both wishes under a fresh stamp so workers unmount them. Mounted
	/// volumes get the new permissions, and saved connections to vanished Drives are forgotten.
	/// Unsent contents of vanished Drives that are neither mounted, saved nor already recovering go
	/// to a background save. Read-only Drives pause their changes, and any removal clears the whole
	/// cache.
	/// </summary>
	private void ApplyDrives(Drive[] next)
	{
		var removed = mounts.Keys.Where(id => !next.Any(drive => drive.Id == id)).ToArray();
		foreach (var id in removed) mounts[id].Volume.Disable();
		var removedDrives = drives.Where(drive => !next.Any(item => item.Id == drive.Id)).ToArray();
		foreach (var drive in next)
			if (mounts.TryGetValue(drive.Id, out var mount)) mount.Volume.SetPermission(drive.Permission);
		foreach (var drive in removedDrives) replica.ForgetDrive(drive.Id);
		var forgotten = links.Values.Where(link => (link.Want || mounts.ContainsKey(link.Id)) && !next.Any(drive => drive.Id == link.Id)).ToArray();
		ForgetConnections(connectedDrives.Where(id => !next.Any(drive => drive.Id == id)));
		foreach (var link in forgotten)
		{
			link.Want = link.WantProxies = false;
			link.Connecting?.Cancel();
			link.Requested = ++requests;
		}
		if (!drives.SequenceEqual(next)) replica.SaveDrives(next);
		drives = next;
		// Every listed Drive gets a link, and with it a worker once workers have started.
		foreach (var drive in drives) Link(drive.Id);
		discoveryOffline = false;
		discoveryError = null;
		if (removed.Length > 0) cache.Clear();
		foreach (var _ in removed) Record("A Drive was disconnected because access changed.");
		foreach (var drive in removedDrives) changes.Pause(drive.Id, "Drive access was removed. Local namespace changes are retained.", "access_removed");
		foreach (var change in changes.Status.Where(change => change.UnsentFiles > 0 && !next.Any(drive => drive.Id == change.DriveId)))
			if (!mounts.ContainsKey(change.DriveId) && !connectedDrives.Contains(change.DriveId) && !recoveries.ContainsKey(change.DriveId)) StartRecovery(change.DriveId);
		foreach (var drive in next.Where(drive => drive.Permission is not ("edit" or "manage")))
			changes.Pause(drive.Id, "Drive is read-only. Restore edit access and resume changes.", "permission_downgrade");
		WakeAll();
	}

	/// <summary>
	/// Yield lets Link return to its locked caller before the loop runs. Each pass waits for a wake
	/// or for nextSync, drains extra signals, reconciles, then syncs at most once per
	/// RetryInterval; a wake before nextSync only reconciles. Unexpected errors become link.Error
	/// and settle the current request so waiters do not hang.
	/// </summary>
	private async Task RunLinkAsync(DriveLink link, CancellationToken ct)
	{
		await Task.Yield();
		var nextSync = Stopwatch.GetTimestamp();
		while (!ct.IsCancellationRequested)
		{
			try
			{
				// GetElapsedTime(start, end) is end minus start, so the wait is positive only
				// while nextSync is still ahead; the first pass starts at once.
				var wait = Stopwatch.GetElapsedTime(Stopwatch.GetTimestamp(), nextSync);
				if (wait > TimeSpan.Zero) await link.Signal.WaitAsync(wait, ct);
				while (link.Signal.CurrentCount > 0) await link.Signal.WaitAsync(ct);
				await ReconcileAsync(link, ct);
				if (Stopwatch.GetTimestamp() < nextSync) continue;
				nextSync = Stopwatch.GetTimestamp() + (long)(RetryInterval.TotalSeconds * Stopwatch.Frequency);
				await SyncAsync(link, ct);
			}
			catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
			catch (Exception exception)
			{
				ClientLog.Write(configuration, "drive_worker_failed", new { driveId = link.Id, errorType = exception.GetType().Name });
				await Locked(() => { link.Activity = null; link.Error = exception.Message; link.Settled = link.Requested; });
			}
		}
	}

	/// <summary>
	/// Applies one transition per pass until wishes and mounts agree. The decision and letter
	/// reservation happen under the lock; the slow transition runs after it is released. Priority
	/// is connect, disconnect, proxy disconnect (also when the original is gone), then proxy
	/// connect. A disconnect that already failed for the same request stamp is not retried until a
	/// new request arrives.
	/// </summary>
	private async Task ReconcileAsync(DriveLink link, CancellationToken ct)
	{
		while (true)
		{
			var step = Step.None;
			Drive? drive = null;
			var restored = false;
			var letter = '\0';
			MountedDrive? original = null;
			CancellationTokenSource? connecting = null;
			await operations.WaitAsync(ct);
			long request;
			long held = Stopwatch.GetTimestamp();
			try
			{
				request = link.Requested;
				var mounted = mounts.ContainsKey(link.Id);
				var proxyMounted = proxyMounts.ContainsKey(link.Id);
				var now = Stopwatch.GetTimestamp();
				if (link.Want && !mounted)
				{
					// A connect that is not yet due, or lacks a session or listed Drive, falls
					// through to Step.None and settles; the next wake or sync tick reconsiders it.
					if (!closing && !Stopping && api.SignedIn && now >= link.RetryAt && drives.SingleOrDefault(item => item.Id == link.Id) is { } desired)
					{
						step = Step.Connect;
						drive = desired;
					}
				}
				else if (!link.Want && mounted)
				{
					if (link.FailedRequest != request) step = Step.Disconnect;
				}
				else if (proxyMounted && (!link.WantProxies || !mounted))
				{
					if (link.FailedProxyRequest != request) step = Step.DisconnectProxies;
				}
				else if (mounted && link.WantProxies && !proxyMounted && !closing && !Stopping && now >= link.ProxyRetryAt) step = Step.ConnectProxies;
				switch (step)
				{
					case Step.None:
						link.Settled = request;
						return;
					// An early failure calls FailConnect and loops. A user-started link then loses
					// Want and settles on the next pass; a restored link keeps Want but is not yet
					// due, so it also settles.
					case Step.Connect: {
						restored = link.Restored;
						if (recoveries.TryGetValue(link.Id, out var recovery) && recovery.Running)
						{
							FailConnect(link, drive!, "Wait for unsent changes to finish saving before connecting this Drive.", restored);
							continue;
						}
						try { letter = ChooseLetter(link.Id, drive!.Name); }
						catch (IOException exception) { FailConnect(link, drive!, exception.Message, restored); continue; }
						// The letter is reserved before leaving the lock so a concurrent connect cannot choose the same one.
						pendingLetters[link.Id] = letter;
						link.Activity = "connecting";
						link.Connecting = connecting = CancellationTokenSource.CreateLinkedTokenSource(ct);
						break;
					}
					case Step.ConnectProxies:
						original = mounts[link.Id];
						try { letter = ChooseProxyLetter(link.Id); }
						catch (IOException exception) { FailProxies(link, original.Volume.Drive, exception.Message); continue; }
						pendingLetters[link.Id + ":proxies"] = letter;
						link.Activity = "proxies";
						break;
					case Step.Disconnect:
						link.Activity = "disconnecting";
						break;
					case Step.DisconnectProxies:
						link.Activity = "proxies";
						break;
				}
			}
			finally
			{
				Publish();
				Leave(held, nameof(ReconcileAsync));
			}
			// These transitions run without the lock and apply their results under it when they
			// finish.
			if (step == Step.Disconnect) await DisconnectAsync(link, request, false);
			else if (step == Step.DisconnectProxies) await DisconnectAsync(link, request, true);
			else if (step == Step.Connect) await ConnectAsync(link, drive!, letter, restored, connecting!, ct);
			else if (step == Step.ConnectProxies) await ConnectProxiesAsync(link, original!, letter, ct);
			drive = null;
			original = null;
			connecting = null;
		}
	}

	/// <summary>
	/// A Drive with a saved letter only ever gets that letter, failing if Windows already uses it,
	/// so saved project paths stay valid; other Drives take the highest free letter.
	/// </summary>
	private char ChooseLetter(string id, string name)
	{
		var occupied = Environment.GetLogicalDrives().Select(path => char.ToUpperInvariant(path[0])).ToHashSet();
		if (!driveLetters.TryGetValue(id, out var saved))
			// Free letters are reserved by local connections but never permanently remembered until mount succeeds.
			return FreeLetter(occupied);
		if (occupied.Contains(saved[0]))
		{
			ClientLog.Write(configuration, "drive_letter_occupied", new { driveId = id, path = saved + ":\\" });
			throw new IOException($"{name} uses {saved}:\\, but that letter is occupied. Free that letter and reconnect to preserve saved project paths.");
		}
		return saved[0];
	}
	private char ChooseProxyLetter(string id)
	{
		// Proxy mounts follow the same rule as ChooseLetter, under the id + ":proxies" key.
		var occupied = Environment.GetLogicalDrives().Select(path => char.ToUpperInvariant(path[0])).ToHashSet();
		if (driveLetters.TryGetValue(id + ":proxies", out var saved))
		{
			if (occupied.Contains(saved[0])) throw new IOException($"The proxy Drive uses {saved}:, but that letter is occupied. Free it and retry.");
			return saved[0];
		}
		return FreeLetter(occupied);
	}
	/// <summary>
	/// Scans Z down to D, skipping letters used by Windows, saved for any key, or reserved by a
	/// connect in flight. FirstOrDefault yields '\0' when none is left, which fails the &gt;= 'A'
	/// test and throws. Example: with Z in use and Y saved for another Drive, X is chosen.
	/// </summary>
	private char FreeLetter(HashSet<char> occupied) => Enumerable.Range('D', 'Z' - 'D' + 1).Reverse().Select(value => (char)value)
		.FirstOrDefault(value => !occupied.Contains(value) && !driveLetters.ContainsValue(value.ToString()) && !pendingLetters.ContainsValue(value)) is var letter and >= 'A' ? letter : throw new IOException("No unreserved drive letters are available.");
	/// <summary>
	/// A user-started connect gives up: Want is cleared and the failure is recorded each time. A
	/// restored link keeps Want and retries after RetryInterval.
	/// </summary>
	private void FailConnect(DriveLink link, Drive drive, string message, bool restored)
	{
		link.Error = message;
		if (!restored)
		{
			link.Want = false;
			Record("Could not connect " + drive.Name + ": " + message);
			ClientLog.Write(configuration, "drive_connect_failed", new { driveId = drive.Id, message });
			return;
		}
		link.RetryAt = Stopwatch.GetTimestamp() + (long)(RetryInterval.TotalSeconds * Stopwatch.Frequency);
		// Offline is transient: report each distinct failure once, never the same error on every retry tick.
		if (link.ReportedError != message)
		{
			Record("Automatic reconnect failed: " + message);
			ClientLog.Write(configuration, "drive_reconnect_failed", new { driveId = drive.Id, message });
			link.ReportedError = message;
		}
	}
	/// <summary>
	/// Proxy failures follow FailConnect's rules, using ProxyRestored to decide between giving up
	/// and retrying.
	/// </summary>
	private void FailProxies(DriveLink link, Drive drive, string message)
	{
		link.ProxyError = message;
		if (!link.ProxyRestored)
		{
			link.WantProxies = false;
			Record("Could not connect proxies for " + drive.Name + ": " + message);
			return;
		}
		link.ProxyRetryAt = Stopwatch.GetTimestamp() + (long)(RetryInterval.TotalSeconds * Stopwatch.Frequency);
		if (link.ReportedProxyError != message)
		{
			Record("Proxy reconnect failed: " + message);
			ClientLog.Write(configuration, "proxy_reconnect_failed", new { driveId = drive.Id, message });
			link.ReportedProxyError = message;
		}
	}

	/// <summary>
	/// Bootstraps the volume, builds the Dokan instance on the thread pool and waits for Windows to
	/// expose the path, all outside the lock; the connecting token can abort during bootstrap.
	/// Under the lock, the reserved letter is released and the mount kept only if the link still
	/// wants it and the session still lists the Drive. The letter and connection are saved before
	/// the mount is added, and anything not kept is discarded after release.
	/// </summary>
	private async Task ConnectAsync(DriveLink link, Drive drive, char letter, bool restored, CancellationTokenSource connecting, CancellationToken ct)
	{
		var path = string.Concat(letter, ":\\");
		DriveVolume? volume = null;
		DriveFileSystem? fileSystem = null;
		DokanInstance? instance = null;
		Exception? failure = null;
		try
		{
			volume = new(drive, api, cache, replica, changes, drafts, uploads, metadata);
			await volume.BootstrapAsync(connecting.Token);
			connecting.Token.ThrowIfCancellationRequested();
			fileSystem = new(volume, configuration);
			var mounting = fileSystem;
			instance = await Task.Run(() => new DokanInstanceBuilder(dokan).ConfigureLogger(() => new NullLogger()).ConfigureOptions(options =>
			{
				options.MountPoint = path;
				options.Options = DokanOptions.CurrentSession | DokanOptions.AltStream;
			}).Build(mounting));
			await WaitForMountAsync(fileSystem, path);
		}
		catch (Exception exception) { failure = exception; }
		var keep = false;
		await operations.WaitAsync();
		long lockHeld = Stopwatch.GetTimestamp();
		try
		{
			pendingLetters.Remove(link.Id);
			link.Activity = null;
			link.Connecting = null;
			// A cancelled connect came from a disconnect or shutdown request, so it is not
			// reported as a failure.
			if (failure is not null) { if (!connecting.IsCancellationRequested) FailConnect(link, drive, failure.Message, restored); }
			else if (link.Want && !closing && !Stopping && api.SignedIn && drives.Any(item => item.Id == drive.Id))
			{
				try
				{
					// Durable: a crash right after assignment must not lose the letter and strand the project path.
					if (!driveLetters.ContainsKey(drive.Id)) { SaveSettings("drive-letters.json", new Dictionary<string, string>(driveLetters) { [drive.Id] = letter.ToString() }); driveLetters.Add(drive.Id, letter.ToString()); ClientLog.Write(configuration, "drive_letter_assigned", new { driveId = drive.Id, path }); }
					if (!connectedDrives.Contains(drive.Id)) { var requested = new HashSet<string>(connectedDrives) { drive.Id }; SaveSettings("connected-drives.json", requested); connectedDrives = requested; }
					keep = true;
				}
				catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { FailConnect(link, drive, exception.Message, restored); }
			}
			if (keep)
			{
				mounts.Add(drive.Id, new(volume!, instance!, path, fileSystem!));
				// A successful mount drops any finished recovery state for the Drive.
				recoveries.TryRemove(drive.Id, out _);
				link.Error = link.ReportedError = null;
				link.Restored = true;
				link.RetryAt = 0;
				Record($"Connected {drive.Name} at {path}.");
				if (restored) ClientLog.Write(configuration, "drive_reconnected", new { driveId = drive.Id, path });
				// Counts names that needed escaping for Windows and reports them once per connect.
				var projected = volume!.ProjectedNameCount;
				if (projected > 0)
				{
					Record($"{projected} file or folder names use Windows-safe escapes, such as %3F for ?. Cloud names are unchanged.");
					ClientLog.Write(configuration, "windows_names_projected", new { driveId = drive.Id, count = projected });
				}
			}
		}
		finally
		{
			connecting.Dispose();
			Publish();
			Leave(lockHeld, nameof(ConnectAsync));
		}
		if (!keep) Discard(volume, instance, path);
	}

	/// <summary>
	/// Mounts a view-only second volume built over the original volume and a ProxyCatalog, with no
	/// bootstrap. It is kept only if the original mount is still the same object, so if the
	/// original is reconnected meanwhile the proxies are discarded.
	/// </summary>
	private async Task ConnectProxiesAsync(DriveLink link, MountedDrive original, char letter, CancellationToken ct)
	{
		var path = string.Concat(letter, ":\\");
		var key = link.Id + ":proxies";
		var drive = original.Volume.Drive with { Name = original.Volume.Drive.Name + " (Proxies)", Permission = "view" };
		DriveVolume? volume = null;
		DokanInstance? instance = null;
		DriveFileSystem? fileSystem = null;
		Exception? failure = null;
		try
		{
			var catalog = new ProxyCatalog(original.Volume, api, cache, configuration);
			volume = new(drive, api, cache, replica, changes, drafts, uploads, metadata, original.Volume, catalog);
			fileSystem = new(volume, configuration);
			var mounting = fileSystem;
			instance = await Task.Run(() => new DokanInstanceBuilder(dokan).ConfigureLogger(() => new NullLogger()).ConfigureOptions(options =>
			{
				options.MountPoint = path;
				options.Options = DokanOptions.CurrentSession;
			}).Build(mounting));
			await WaitForMountAsync(fileSystem, path);
		}
		catch (Exception exception) { failure = exception; }
		var keep = false;
		await operations.WaitAsync();
		var held = Stopwatch.GetTimestamp();
		try
		{
			pendingLetters.Remove(key);
			link.Activity = null;
			if (failure is not null) FailProxies(link, original.Volume.Drive, failure.Message);
			else if (link.WantProxies && mounts.GetValueOrDefault(link.Id) == original && !closing && !Stopping)
			{
				try
				{
					if (!driveLetters.ContainsKey(key)) { SaveSettings("drive-letters.json", new Dictionary<string, string>(driveLetters) { [key] = letter.ToString() }); driveLetters.Add(key, letter.ToString()); }
					if (!connectedProxies.Contains(link.Id)) { var requestedProxies = new HashSet<string>(connectedProxies) { link.Id }; SaveSettings("connected-proxies.json", requestedProxies); connectedProxies = requestedProxies; }
					keep = true;
				}
				catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { FailProxies(link, original.Volume.Drive, exception.Message); }
			}
			if (keep)
			{
				proxyMounts.Add(link.Id, new(volume!, instance!, path, fileSystem!));
				link.ProxyError = link.ReportedProxyError = null;
				link.ProxyRestored = true;
				link.ProxyRetryAt = 0;
				Record($"Connected experimental proxies for {original.Volume.Drive.Name} at {path}.");
				ClientLog.Write(configuration, "proxy_mounted", new { driveId = link.Id, path });
			}
		}
		finally
		{
			Publish();
			Leave(held, nameof(ConnectProxiesAsync));
		}
		if (!keep) Discard(volume, instance, path);
	}

	/// <summary>
	/// The volume is disabled even when no instance was built; the mount point is removed only when
	/// Dokan produced an instance.
	/// </summary>
	private void Discard(DriveVolume? volume, DokanInstance? instance, string path)
	{
		volume?.Disable();
		if (instance is null) return;
		dokan.RemoveMountPoint(path);
		instance.Dispose();
	}

	/// <summary>
	/// Waits up to 15 s for the file system's Ready task, which WaitAsync turns into a
	/// TimeoutException when exceeded. It then probes the root every 50 ms for up to 10 s until
	/// Windows reports a directory; IOExceptions are retried only within that window.
	/// </summary>
	private static async Task WaitForMountAsync(DriveFileSystem fileSystem, string path)
	{
		await fileSystem.Ready.WaitAsync(TimeSpan.FromSeconds(15));
		var timer = Stopwatch.StartNew();
		while (true)
		{
			try
			{
				var attributes = await Task.Run(() => File.GetAttributes(path));
				if (attributes.HasFlag(FileAttributes.Directory)) break;
			}
			catch (IOException) when (timer.Elapsed < TimeSpan.FromSeconds(10)) { }
			if (timer.Elapsed >= TimeSpan.FromSeconds(10)) throw new IOException("Windows has not made the connected Drive accessible.");
			await Task.Delay(50);
		}
	}

	/// <summary>
	/// Proxies come down first; if the proxy mount cannot be removed, the original is left mounted
	/// and takes the proxy's message as its error. Results are applied under the lock only if the
	/// dictionaries still hold the same mount objects. A failure stores the request stamp so
	/// ReconcileAsync does not retry until a new request arrives.
	/// </summary>
	private async Task DisconnectAsync(DriveLink link, long request, bool proxiesOnly)
	{
		var (mount, proxy) = await Locked(() => (proxiesOnly ? null : mounts.GetValueOrDefault(link.Id), proxyMounts.GetValueOrDefault(link.Id)));
		string? proxyFailure = null, failure = null;
		var proxyRemoved = false;
		var removed = false;
		await Task.Run(() =>
		{
			if (proxy is not null)
			{
				if (dokan.RemoveMountPoint(proxy.Path))
				{
					proxy.Volume.Disable();
					proxy.Instance.Dispose();
					proxyRemoved = true;
				}
				else proxyFailure = "Close applications using the proxy Drive and retry disconnecting.";
			}
			if (mount is not null && proxyFailure is null)
			{
				if (dokan.RemoveMountPoint(mount.Path))
				{
					mount.Volume.Disable();
					mount.Instance.Dispose();
				removed = true;
			}
			else failure = "Windows could not disconnect the Drive. Close applications using it and retry.";
			}
			else if (mount is not null) failure = proxyFailure;
		});
		await Locked(() =>
		{
			link.Activity = null;
			if (proxyRemoved && proxyMounts.GetValueOrDefault(link.Id) == proxy)
			{
				proxyMounts.Remove(link.Id);
				ClientLog.Write(configuration, "proxy_unmounted", new { driveId = link.Id });
			}
			if (removed && mounts.GetValueOrDefault(link.Id) == mount)
			{
				mounts.Remove(link.Id);
				Record("Disconnected " + mount!.Volume.Drive.Name + ".");
			}
			link.ProxyError = proxyFailure;
			if (proxyFailure is not null) link.FailedProxyRequest = request;
			if (!proxiesOnly)
			{
				link.Error = failure;
				if (failure is not null) link.FailedRequest = request;
			}
		});
	}

	/// <summary>
	/// Synchronous unmount for callers already holding the lock; proxies go first, and a failure
	/// throws while the entry stays in mounts.
	/// </summary>
	private void Unmount(string id)
	{
		UnmountProxies(id);
		if (!mounts.TryGetValue(id, out var mount)) return;
		if (!dokan.RemoveMountPoint(mount.Path)) throw new IOException("Windows could not disconnect the Drive. Close applications using it and retry.");
		mount.Volume.Disable();
		mount.Instance.Dispose();
		mounts.Remove(id);
		Record("Disconnected " + mount.Volume.Drive.Name + ".");
	}

	private void UnmountProxies(string id)
	{
		if (!proxyMounts.TryGetValue(id, out var mount)) return;
		if (!dokan.RemoveMountPoint(mount.Path)) throw new IOException("Close applications using the proxy Drive and retry disconnecting.");
		mount.Volume.Disable();
		mount.Instance.Dispose();
		proxyMounts.Remove(id);
		ClientLog.Write(configuration, "proxy_unmounted", new { driveId = id });
	}

	private async Task SyncAsync(DriveLink link, CancellationToken ct)
	{
		// Only mutual exclusion with connect/disconnect; skip the cycle if a transition is in force for this Drive.
		await operations.WaitAsync(ct);
		MountedDrive? mount, proxy;
		bool pollingOffline;
		long held = Stopwatch.GetTimestamp();
		try
		{
			if (link.Activity is not null) return;
			mount = mounts.GetValueOrDefault(link.Id);
			proxy = proxyMounts.GetValueOrDefault(link.Id);
			pollingOffline = discoveryOffline;
		}
		finally
		{
			Leave(held, nameof(SyncAsync));
		}
		// Drive syncing is skipped while discovery is offline, but proxies still refresh.
		if (mount is not null && !pollingOffline) await SyncDriveAsync(link, mount, ct);
		if (proxy is not null) await SyncProxiesAsync(link, proxy, ct);
	}

	/// <summary>
	/// Refreshes metadata and flushes queued changes outside the lock. Under the lock, and only if
	/// the same mount is still present, it starts a deleted-item sweep when commands lost their
	/// targets and no sweep is running. It starts a recovery save when changes are paused and
	/// require recovery, and no draft for the pending contents still has writers. Success writes a
	/// null SyncError, clearing the previous one.
	/// </summary>
	private async Task SyncDriveAsync(DriveLink link, MountedDrive mount, CancellationToken ct)
	{
		var wasIdle = mount.Volume.IsMetadataPollIdle;
		string? failure = null;
		try
		{
			var previous = mount.Volume.Entries;
			await mount.Volume.RefreshIfDueAsync(ct);
			await mount.Volume.FlushChangesAsync();
			await Locked(() =>
			{
				if (mounts.GetValueOrDefault(link.Id) != mount) return;
				if (changes.Commands(link.Id).Any(command => command.MissingTarget) && (!deletedRecoveries.TryGetValue(link.Id, out var task) || task.IsCompleted))
				{
					var sweep = Task.Run(() => mount.Volume.RecoverDeletedAsync(configuration));
					deletedRecoveries[link.Id] = sweep;
					recoveryTasks.Add(sweep);
				}
				var changeStatus = changes.Status.SingleOrDefault(change => change.DriveId == link.Id);
				if (changeStatus is { RecoveryRequired: true, Paused: true } && !recoveries.ContainsKey(link.Id) && !drafts.HasWriters(changes.Commands(link.Id)
					.Where(command => command.HasContents)
					.Select(command => command.Node.Id)))
					StartRecovery(link.Id);
			});
			Notify(mount, previous, mount.Volume.Entries);
		}
		// A refused session (signed out) is left to EndSessionAsync, which keeps the saved connection.
		catch (ApiException exception) when (exception.Status is 401 or 403 or 404 && api.SignedIn)
		{
			// Unlike ApplyDrives, which leaves unmounting to the worker, this tears down this one
			// Drive at once under the lock and forgets its saved connection. An unmount failure is
			// kept as the link error instead of thrown.
			await Locked(() =>
			{
				if (mounts.GetValueOrDefault(link.Id) != mount) return;
				mount.Volume.Disable();
				replica.ForgetDrive(link.Id);
				cache.Clear();
				ForgetConnections([link.Id]);
				link.Want = link.WantProxies = false;
				try { Unmount(link.Id); }
				catch (IOException exception) { link.Error = exception.Message; }
				Record("Drive access changed. Reconnect from the Drive list if access is still available.");
				changes.Pause(link.Id, "Drive access changed. Local namespace changes are retained.", "access_removed");
				if (!recoveries.ContainsKey(link.Id)) StartRecovery(link.Id);
			});
		}
		catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
		catch (Exception exception)
		{
			failure = mount.Volume.Drive.Name + ": " + exception.Message;
			ClientLog.Write(configuration, "drive_sync_failed", new { driveId = link.Id, errorType = exception.GetType().Name });
		}
		finally
		{
			// Logs only when the volume's poll cadence switches between idle and active.
			var idle = mount.Volume.IsMetadataPollIdle;
			if (idle != wasIdle)
			{
				ClientLog.Write(configuration, "metadata_poll_cadence_changed", new { driveId = link.Id, idle });
			}
		}
		await Locked(() => link.SyncError = failure);
	}

	private async Task SyncProxiesAsync(DriveLink link, MountedDrive proxy, CancellationToken ct)
	{
		string? failure = null;
		try
		{
			var previous = proxy.Volume.Entries;
			await proxy.Volume.RefreshIfDueAsync(ct);
			Notify(proxy, previous, proxy.Volume.Entries);
		}
		catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
		catch (Exception exception)
		{
			failure = proxy.Volume.Drive.Name + ": " + exception.Message;
			ClientLog.Write(configuration, "proxy_refresh_failed", new { driveId = link.Id, errorType = exception.GetType().Name });
		}
		if (failure is not null) await Locked(() => link.SyncError = failure);
	}

	/// <summary>
	/// An unchanged dictionary instance means nothing changed. Paths gone get deletes, new paths
	/// get creates and a different node gets an update. An ObjectDisposedException from an instance
	/// disposed meanwhile ends notifications quietly.
	/// </summary>
	private static void Notify(MountedDrive mount, IReadOnlyDictionary<string, VolumeEntry> previous, IReadOnlyDictionary<string, VolumeEntry> current)
	{
		if (ReferenceEquals(previous, current)) return;
		try
		{
			foreach (var gone in previous.Values.Where(entry => !current.ContainsKey(entry.Path)))
				mount.Instance.NotifyDelete(gone.Path, gone.IsDirectory);
			foreach (var entry in current.Values)
			{
				if (!previous.TryGetValue(entry.Path, out var before)) mount.Instance.NotifyCreate(entry.Path, entry.IsDirectory);
				else if (before.Node != entry.Node) mount.Instance.NotifyUpdate(entry.Path);
			}
		}
		catch (ObjectDisposedException) { }
	}

	/// <summary>
	/// Disables every mount at once, then turns off each active link with a new stamp and lets the
	/// workers unmount; forget also drops the saved connections. It returns silently when the bound
	/// expires, so callers check mounts themselves.
	/// </summary>
	private async Task DisconnectAllAsync(bool forget)
	{
		await Locked(() =>
		{
			if (forget) ForgetConnections(connectedDrives);
			foreach (var mount in mounts.Values) mount.Volume.Disable();
			foreach (var link in links.Values.Where(link => link.Want || link.WantProxies || link.Activity is not null || mounts.ContainsKey(link.Id) || proxyMounts.ContainsKey(link.Id)))
			{
				link.Want = link.WantProxies = false;
				link.Connecting?.Cancel();
				link.Requested = ++requests;
				Wake(link);
			}
		});
		// Wait for every link to settle (its disconnect attempt result has been applied), bounded so a hung
		// Dokan removal cannot stall forget/sign-out indefinitely.
		var timer = Stopwatch.StartNew();
		while (timer.Elapsed < TimeSpan.FromSeconds(60))
		{
			if (await Locked(() => links.Values.All(link => link.Settled >= link.Requested && link.Activity is null))) return;
			await Task.Delay(25);
		}
	}

	/// <summary>
	/// Order: cancel sign-in and suspend uploads, disconnect while forgetting saved connections,
	/// then end the API session and clear local state and the cache. Pending changes stay paused
	/// until the user resumes them.
	/// </summary>
	private async Task SignOutAsync()
	{
		await LockedAsync(async () => { await CancelSignInAsync(); await uploads.SuspendAsync(true); });
		await DisconnectAllAsync(true);
		await LockedAsync(async () =>
		{
			await api.SignOutAsync();
			replica.Clear();
			foreach (var id in mounts.Keys.ToArray()) Unmount(id);
			cache.Clear();
			drives = [];
			changes.PauseAll("Signed out. Sign in and resume pending Drive changes explicitly.", "session_ended");
			Record("Signed out on this PC.");
		});
	}

	// The session ended or account access changed: disconnect from every Drive but keep saved connections, so
	// automatic reconnect resumes onto the same letter once a fresh sign-in restores access.
	private async Task EndSessionAsync(string message, string pause)
	{
		await LockedAsync(() => uploads.SuspendAsync(true));
		await DisconnectAllAsync(false);
		await Locked(() =>
		{
			// A failed disconnect throws before forgetting the record, so one stuck mount cannot drop the rest.
			foreach (var id in mounts.Keys.ToArray()) try { Unmount(id); } catch (IOException exception) { Record("Disconnect failed: " + exception.Message); }
			replica.Clear();
			// drives is emptied the first time, so the message and cache clear happen once, even
			// though PollAsync calls this on every tick while signed out.
			if (drives.Length > 0)
			{
				drives = [];
				cache.Clear();
				Record(message);
			}
			try { changes.PauseAll(pause, "session_ended"); }
			catch (Exception exception) { Record("Could not save pending-change pause: " + exception.Message); }
		});
	}

	/// <summary>
	/// For an update, every main and proxy file system must accept TryPrepareUpdate, or the stop is
	/// refused with blocked set; prepared ones are always released in finally. closing then refuses
	/// new commands and connects before everything disconnects. Saved connections are kept for the
	/// next start. Stopping is set only when no mount remains.
	/// </summary>
	private async Task StopAsync(bool update, StrongBox<bool> blocked)
	{
		List<DriveFileSystem> prepared = [];
		try
		{
			await LockedAsync(async () =>
			{
				if (update)
					foreach (var mount in mounts.Values.Concat(proxyMounts.Values))
					{
						if (!mount.FileSystem.TryPrepareUpdate())
						{
							blocked.Value = true;
							ClientLog.Write(configuration, "update_shutdown_blocked", new { driveId = mount.Volume.Drive.Id });
							throw new IOException("Close open files on your Drives before installing the update, then try again.");
						}
						prepared.Add(mount.FileSystem);
					}
				closing = true;
				await CancelSignInAsync();
				await uploads.SuspendAsync(false);
			});
			await DisconnectAllAsync(false);
			await Locked(() =>
			{
				// Any mount still present means a disconnect failed. closing is reset, the volumes
				// still mounted are enabled and saved connections re-armed, so the provider keeps
				// running and reconnecting, and the first link error is reported.
				if (mounts.Count > 0)
				{
					closing = false;
					foreach (var mount in mounts.Values) mount.Volume.Enable();
					ArmSavedConnections();
					throw new IOException(links.Values.Select(link => link.Error).FirstOrDefault(message => message is not null)
					?? "Windows could not disconnect the Drive. Close applications using it and retry.");
				}
				Stopping = true;
				Record("All Drives disconnected. Provider stopping.");
			});
		}
		finally { foreach (var fileSystem in prepared) fileSystem.CancelUpdatePreparation(); }
	}

	public async Task PollAsync(CancellationToken ct)
	{
		// Start the Drive workers first so restored Drives reconnect (after update or boot) even when discovery fails offline.
		await Locked(() =>
		{
			workerToken = ct;
			workersStarted = true;
			foreach (var link in links.Values) link.Worker ??= RunLinkAsync(link, ct);
			WakeAll();
		});
		using PeriodicTimer timer = new(RetryInterval);
		// The first pass runs at once, and continue in a do loop jumps to the condition, so
		// skipped passes still wait for the next tick.
		do
		{
			if (Stopping || closing) continue;
			try
			{
				if (!api.SignedIn) { await EndSessionAsync("Session ended. Sign in again to reconnect Drives.", "Session ended. Sign in and resume pending Drive changes explicitly."); continue; }
				await RefreshDrivesAsync();
				uploads.Wake();
				// After a successful refresh, poll and command errors clear, and "Connection
				// recovered." is recorded only when a previous connection error has gone.
				await Locked(() => { pollError = null; commandError = null; var connectionError = ConnectionError(); if (lastConnectionError is not null && connectionError is null) Record("Connection recovered."); lastConnectionError = connectionError; WakeAll(); });
			}
			catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
			catch (Exception exception)
			{
				// The cloud refused this session (expired/revoked token or changed access): disconnect from every
				// Drive and let the user sign in again.
				if (api.SignedIn && exception is ApiException { Status: 401 or 403 or 404 })
					await EndSessionAsync("Session ended. Sign in again to reconnect Drives.", "Account access changed. Sign in and resume pending Drive changes explicitly.");
				// Records "Sync paused" only when the message differs from the last poll error, so
				// a repeating failure is recorded once.
				await Locked(() => { if (pollError != exception.Message) Record($"Sync paused: {exception.Message}"); pollError = exception.Message; });
			}
		}
		while (await timer.WaitForNextTickAsync(ct));
	}

	/// <summary>
	/// Link workers finish only once the PollAsync token is cancelled, so awaiting them first
	/// depends on that cancellation. Recovery tasks, uploads and sign-in are then awaited before
	/// remaining Drives are unmounted and Dokan and the stores are disposed.
	/// </summary>
	public async ValueTask DisposeAsync()
	{
		try { await Task.WhenAll(links.Values.Select(link => link.Worker).OfType<Task>()); } catch (OperationCanceledException) { }
		await Task.WhenAll(recoveryTasks);
		await uploads.DisposeAsync();
		await CancelSignInAsync();
		if (signInObserver is not null) await signInObserver;
		foreach (var id in mounts.Keys.ToArray()) Unmount(id);
		dokan.Dispose();
		drafts.Dispose();
		cache.Dispose();
		api.Dispose();
		signInCancellation?.Dispose();
	}

	private sealed record Organization(string Id);
	private sealed record OrganizationsResponse(Organization[]? Organizations);
	private sealed record DrivesResponse(Drive[] Drives);
	private sealed record UsageResponse(StorageUsage? Usage);
	/// <summary>
	/// A live Dokan mount: the volume, the instance used to notify and dispose, its root path and
	/// the file system serving it.
	/// </summary>
	private sealed record MountedDrive(DriveVolume Volume, DokanNet.DokanInstance Instance, string Path, DriveFileSystem FileSystem);
	/// <summary>
	/// Per-Drive wishes and outcomes, changed under operations and read by the worker. Want and
	/// WantProxies are wishes; Restored marks a connection from saved state or an earlier success,
	/// enabling automatic retry. Requested and Settled are request stamps, and RetryAt values are
	/// Stopwatch timestamps. Failed fields hold the stamp whose disconnect failed, or -1 for none.
	/// Signal is the worker's wake semaphore.
	/// </summary>
	private sealed class DriveLink(string id)
	{
		public string Id => id;
		public bool Want, WantProxies;
		public bool Restored, ProxyRestored;
		public long Requested, Settled;
		public string? Activity, Error, ProxyError, SyncError, ReportedError, ReportedProxyError;
		public long RetryAt, ProxyRetryAt;
		public long FailedRequest = -1, FailedProxyRequest = -1;
		public CancellationTokenSource? Connecting;
		public readonly SemaphoreSlim Signal = new(0);
		public Task? Worker;
	}
	/// <summary>
	/// Running while a save or discard is in progress; Path is the recovery copy once saved, and
	/// Error the last failure.
	/// </summary>
	private sealed record RecoveryState(bool Running, string? Path = null, string? Error = null);
	private sealed class StrongBox<T> { public T Value = default!; }
	/// <summary>
	/// One transition chosen per ReconcileAsync pass.
	/// </summary>
	private enum Step { None, Connect, Disconnect, ConnectProxies, DisconnectProxies }
}
