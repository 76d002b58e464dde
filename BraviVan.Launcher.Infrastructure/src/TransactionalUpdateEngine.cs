/*
 * Installs the client-managed files of an authenticated release into the current client folder as
 * a recoverable transaction, and reverts to a release kept on disk. ApplyAsync first replays any
 * journal left by an interrupted run. It then hashes the installed files to find the ones that
 * differ and, under the installation lock, checks them again and checks free space. It downloads
 * the changed files into a staging payload folder and moves them into place one at a time, while a
 * JSON journal records each step. On failure that journal drives RestoreFromJournalAsync; on
 * success the backups become the rollback release. RollbackAsync reruns ApplyAsync with a
 * downloader that copies from that rollback folder.
 */
using System.Security.Cryptography;
using System.Text.Json;
using BraviVan.Launcher.Application;
using BraviVan.Launcher.Domain;

namespace BraviVan.Launcher.Infrastructure;

public sealed class TransactionalUpdateEngine
{
	private readonly InstallationLayout _layout;
	private readonly IArtifactDownloader _downloader;
	private readonly IDiskSpaceProbe _diskSpace;
	private readonly ILauncherLog _log;
	/// <summary>
	/// This is the floor for the free-space margin. EnsureSpace uses whichever is larger: this
	/// value or a tenth of the managed release size. For example, an 8 GiB release gives about 819
	/// MiB of margin, while a 2 GiB release stays at 512 MiB.
	/// </summary>
	private const long MinimumMarginBytes = 512L * 1024 * 1024;
	private readonly IInstallationOperationLock _operationLock;
	private readonly IGameProcessProbe _gameProbe;

	public TransactionalUpdateEngine(
		InstallationLayout layout,
		IArtifactDownloader downloader,
		IDiskSpaceProbe diskSpace,
		ILauncherLog log,
		IInstallationOperationLock? operationLock = null,
		IGameProcessProbe? gameProbe = null)
	{
		_layout = layout;
		_downloader = downloader;
		_diskSpace = diskSpace;
		_log = log;
		// Defaults apply only when no lock or probe is passed. RollbackAsync hands these same
		// instances to its inner engine, so both engines serialize on one lock.
		_operationLock = operationLock ?? new FileInstallationOperationLock();
		_gameProbe = gameProbe ?? new SystemGameProcessProbe();
	}

	public async Task<DistributionResult> ApplyAsync(
		AuthenticatedManifest authenticated,
		IProgress<DistributionProgress>? progress = null,
		CancellationToken cancellationToken = default)
	{
		ReleaseManifest manifest = authenticated.Manifest;
		// The staging folder is named from the release id alone. A retry of the same release
		// therefore finds the same payload, where complete or partial downloads can be reused, and
		// the same journal path.
		string stagingName = $"release-{manifest.ReleaseId}";
		string staging = _layout.OperationStaging(stagingName);
		string payload = Path.Combine(staging, "payload");
		string backup = Path.Combine(staging, "backup");
		string journalPath = Path.Combine(staging, "journal.json");
		// A journal here means an earlier run did not finish cleaning up. Recovery runs under the
		// lock with no game open, and with CancellationToken.None so that a cancel cannot stop a
		// restore halfway.
		if (File.Exists(journalPath))
		{
			using (await _operationLock.AcquireAsync(_layout.Root, cancellationToken))
			{
				EnsureNoActiveGame();
				await RestoreFromJournalAsync(journalPath, backup, CancellationToken.None);
			}
		}

		Directory.CreateDirectory(payload);
		// Only managed client files take part. Entries with any other policy or target are never
		// checked, downloaded or replaced by this engine.
		ReleaseFile[] requested = manifest.Files
			.Where(file => file.Policy == ReleaseFilePolicy.Managed && file.Target == ReleaseTarget.Client)
			.ToArray();
		var changed = new List<ReleaseFile>();
		int reused = 0;

		progress?.Report(new DistributionProgress(DistributionProgressPhase.CheckingClient, null, 0, requested.Length, 0, 0));
		// This first pass runs without the lock, so an installation that is already current
		// returns at once without waiting for another instance.
		for (int index = 0; index < requested.Length; index++)
		{
			cancellationToken.ThrowIfCancellationRequested();
			ReleaseFile file = requested[index];
			bool current = await MatchesAsync(SafePath.ResolveUnderRoot(_layout.ClientCurrent, file.Path), file, cancellationToken);
			if (current)
			{
				reused++;
			}
			else
			{
				changed.Add(file);
			}

			progress?.Report(new DistributionProgress(
				DistributionProgressPhase.CheckingClient,
				file.Path,
				index + 1,
				requested.Length,
				0,
				0));
		}

		if (changed.Count == 0)
		{
			_log.Information(
				"distribution_current",
				$"Release {manifest.ReleaseId} ya estaba íntegra; reused={reused}.");
			return new DistributionResult(manifest.ReleaseId, 0, reused, false, null);
		}

		using (await _operationLock.AcquireAsync(_layout.Root, cancellationToken))
		{
			EnsureNoActiveGame();
			// Re-check after acquiring the global lock. Another launcher instance may have activated
			// the same immutable release while this one was waiting for the mutex.
			changed.Clear();
			reused = 0;
			for (int index = 0; index < requested.Length; index++)
			{
				cancellationToken.ThrowIfCancellationRequested();
				ReleaseFile file = requested[index];
				bool current = await MatchesAsync(SafePath.ResolveUnderRoot(_layout.ClientCurrent, file.Path), file, cancellationToken);
				if (current)
				{
					reused++;
				}
				else
				{
					changed.Add(file);
				}

				progress?.Report(new DistributionProgress(
					DistributionProgressPhase.CheckingClient,
					file.Path,
					index + 1,
					requested.Length,
					0,
					0));
			}

			if (changed.Count == 0)
			{
				_log.Information(
					"distribution_current_after_wait",
					$"Release {manifest.ReleaseId} fue activada por otra instancia; reused={reused}.");
				return new DistributionResult(manifest.ReleaseId, 0, reused, false, null);
			}

			// The check sees the changed files, for download and backup bytes, and the full
			// requested set, which sizes the margin.
			EnsureSpace(changed, requested);
			int downloaded = 0;
			long downloadedBytes = 0;
			long totalDownloadBytes = changed.Sum(file => file.Size);
			progress?.Report(new DistributionProgress(
				DistributionProgressPhase.DownloadingClient,
				null,
				0,
				changed.Count,
				0,
				totalDownloadBytes));
			try
			{
				foreach (ReleaseFile file in changed)
				{
					cancellationToken.ThrowIfCancellationRequested();
					string destination = SafePath.ResolveUnderRoot(payload, file.Path);
					// A payload file that already has the right size and hash, left by an earlier
					// attempt with the same staging name, is not downloaded again.
					bool alreadyDownloaded = await MatchesAsync(destination, file, cancellationToken);
					if (!alreadyDownloaded)
					{
						// A shorter file is treated as a partial download, and its length is
						// passed as the resume offset. A file of full length or longer has already
						// failed the hash, so it cannot be a valid prefix. For example, a Size of
						// 100 with 100 bytes on disk is deleted and fetched from offset 0.
						long existingLength = File.Exists(destination) ? new FileInfo(destination).Length : 0;
						if (existingLength >= file.Size)
						{
							File.Delete(destination);
							existingLength = 0;
						}

						await _downloader.DownloadAsync(
							file.ArtifactUrl,
							destination,
							existingLength,
							currentFileBytes =>
							{
								// Byte progress adds the finished files' sizes to the bytes of the
								// current file. The file count stays at the number of files fully
								// done.
								progress?.Report(new DistributionProgress(
									DistributionProgressPhase.DownloadingClient,
									file.Path,
									downloaded,
									changed.Count,
									downloadedBytes + currentFileBytes,
									totalDownloadBytes));
							},
							cancellationToken);
						// A mismatch throws inside the try block, so the catch below runs recovery
						// before the exception propagates.
						bool finalVerification = await MatchesAsync(destination, file, cancellationToken);
						if (!finalVerification)
						{
							throw new DistributionException("El artefacto descargado no coincide con el manifest: " + file.Path);
						}
					}

					downloaded++;
					// The full Size is added even when the payload was reused, so the byte total
					// still reaches totalDownloadBytes.
					downloadedBytes += file.Size;
					progress?.Report(new DistributionProgress(
						DistributionProgressPhase.DownloadingClient,
						file.Path,
						downloaded,
						changed.Count,
						downloadedBytes,
						totalDownloadBytes));
				}

				string installedPath = Path.Combine(_layout.State, "installed-release.json");
				// The previous installed-release.json text is kept verbatim in the journal.
				// Restore can then write it back, or delete the file when it was absent (null).
				string? previousState = File.Exists(installedPath) ? File.ReadAllText(installedPath) : null;
				var journal = new UpdateJournal(stagingName, manifest.ReleaseId, "prepared", Array.Empty<JournalEntry>(), previousState);
				// The journal is saved in the prepared phase, with no entries, before any
				// installed file is touched.
				WriteJournal(journalPath, journal);
				journal = await ActivateAsync(changed, payload, backup, journalPath, journal, progress, cancellationToken);

				// Rollback promotion and the installed state are written before the committed
				// phase. A failure in either still falls into the catch, which restores the
				// previous installation. Once the journal says committed, restore does nothing.
				PromoteRollback(manifest.RollbackReleaseId, backup, journal.Entries);
				WriteInstalledState(manifest);
				journal = journal with { Phase = "committed" };
				WriteJournal(journalPath, journal);
				_log.Information("distribution_applied", $"Release {manifest.ReleaseId} activada; downloaded={downloaded}; reused={reused}.");
				try
				{
					// A cleanup failure is only logged, because the release is already committed.
					// The committed journal that may remain is skipped by later restores.
					Directory.Delete(staging, recursive: true);
				}
				catch (Exception error)
				{
					_log.Error("staging_cleanup_failed", $"La release {manifest.ReleaseId} quedó activa, pero staging requiere limpieza posterior.", error);
				}

				return new DistributionResult(manifest.ReleaseId, downloaded, reused, false, null);
			}
			catch (Exception error)
			{
				// Recovery ignores the caller's token so that a cancellation which caused the
				// failure cannot interrupt the restore.
				await RestoreFromJournalAsync(journalPath, backup, CancellationToken.None);
				_log.Error("distribution_failed", $"Falló la activación de {manifest.ReleaseId}; se ejecutó recuperación.", error);
				throw;
			}
		}
	}

	public async Task<DistributionResult> RollbackAsync(AuthenticatedManifest rollbackManifest, CancellationToken cancellationToken = default)
	{
		// The rollback copy is looked up by the rollback release's id, in the folder
		// PromoteRollback filled.
		string source = _layout.RollbackRelease(rollbackManifest.Manifest.ReleaseId);
		if (!Directory.Exists(source))
		{
			throw new DistributionException("La release de rollback no está disponible localmente.");
		}

		string statePath = Path.Combine(source, ".rollback-state.json");
		// Without a state file nothing is removed after the transaction; every other step still
		// runs.
		RollbackState? rollbackState = File.Exists(statePath)
			? JsonSerializer.Deserialize<RollbackState>(await File.ReadAllBytesAsync(statePath, cancellationToken))
			: null;
		// Files the failed release did not change were never backed up. For those, the installed
		// file must already match the rollback manifest, so integrity is checked there instead.
		foreach (ReleaseFile file in rollbackManifest.Manifest.Files.Where(file =>
			file.Policy == ReleaseFilePolicy.Managed && file.Target == ReleaseTarget.Client))
		{
			string preservedPayload = SafePath.ResolveUnderRoot(source, file.Path);
			bool preserved = File.Exists(preservedPayload);
			string comparisonPath = preserved
				? preservedPayload
				: SafePath.ResolveUnderRoot(_layout.ClientCurrent, file.Path);
			if (!await MatchesAsync(comparisonPath, file, cancellationToken))
			{
				throw new DistributionException("La rollback local no es íntegra: " + file.Path);
			}
		}

		// Reads come from the rollback copy first and fall back to ClientCurrent. They follow the
		// same choice of path as the integrity check above.
		var rollbackDownloader = new LocalDirectoryDownloader(source, _layout.ClientCurrent);
		var engine = new TransactionalUpdateEngine(
			_layout,
			rollbackDownloader,
			_diskSpace,
			_log,
			_operationLock,
			_gameProbe);
		// Updater-managed artifact URLs are rewritten to a placeholder host, and
		// LocalDirectoryDownloader reads only the path part of them. The relative path is escaped
		// whole, so unescaping that path gives it back under the rollback copy.
		ReleaseFile[] runtimeFiles = rollbackManifest.Manifest.Files
			.Select(file => file.Policy == ReleaseFilePolicy.Managed
				? file with { ArtifactUrl = new Uri("https://rollback.local/" + Uri.EscapeDataString(file.Path.Replace('\\', '/').TrimStart('/'))) }
				: file)
			.ToArray();
		ReleaseManifest synthetic = rollbackManifest.Manifest with { Files = runtimeFiles };
		var syntheticAuthenticated = rollbackManifest with { Manifest = synthetic };
		// The inner run hashes every file again, so files that already match are reused and only
		// backed-up ones are copied back, under a transaction of its own.
		DistributionResult result = await engine.ApplyAsync(syntheticAuthenticated, cancellationToken: cancellationToken);

		// A rollback must also restore the absence of files first introduced by the failed
		// release. Ordinary files have been replaced by the transaction itself; only the exact
		// client-managed file listed in the local rollback state is removed.
		var rollbackManagedPaths = new HashSet<string>(rollbackManifest.Manifest.Files
			.Where(file => file.Policy == ReleaseFilePolicy.Managed && file.Target == ReleaseTarget.Client)
			.Select(file => file.Path), StringComparer.OrdinalIgnoreCase);
		// Files first added by the failed release are deleted unless the rollback release itself
		// manages the same path, compared case-insensitively. Like the transaction, they run under
		// the global lock and only with no game running.
		using IDisposable ownership = await _operationLock.AcquireAsync(_layout.Root, cancellationToken);
		EnsureNoActiveGame();
		foreach (string relativePath in rollbackState?.RemoveOnRollback ?? Array.Empty<string>())
		{
			if (rollbackManagedPaths.Contains(relativePath))
			{
				// The transaction re-established this exact installed path from the rollback payload.
				continue;
			}

			string cleanupPath = SafePath.ResolveUnderRoot(_layout.ClientCurrent, relativePath);
			if (File.Exists(cleanupPath))
			{
				File.Delete(cleanupPath);
			}
		}

		return result with { RolledBack = true };
	}

	/// <summary>
	/// The required space is the sum of three values. First, the new payload bytes. Second, the
	/// current length of each file to be replaced, because ActivateAsync copies it to backup.
	/// Third, the margin. For example, two changed 300 MB files over two 250 MB installed files in
	/// a 10 GB release need 600 + 500 + 1000 MB. The checked addition throws OverflowException
	/// instead of wrapping.
	/// </summary>
	private void EnsureSpace(IReadOnlyCollection<ReleaseFile> changed, IReadOnlyCollection<ReleaseFile> managed)
	{
		long needed = changed.Sum(file => file.Size);
		long backupNeeded = changed.Sum(file =>
		{
			string existing = SafePath.ResolveUnderRoot(_layout.ClientCurrent, file.Path);
			return File.Exists(existing) ? new FileInfo(existing).Length : 0;
		});
		long managedSize = managed.Sum(file => file.Size);
		long margin = Math.Max(MinimumMarginBytes, managedSize / 10);
		long required = checked(needed + backupNeeded + margin);
		if (_diskSpace.GetAvailableBytes(_layout.Root) < required)
		{
			throw new DistributionException($"Espacio insuficiente. Se requieren {required} bytes libres.");
		}
	}

	private void EnsureNoActiveGame()
	{
		// The check runs under the lock just before files are touched, so a client started after
		// the first scan still blocks the update.
		if (_gameProbe.IsAnyRunningUnder(_layout.ClientCurrent))
		{
			throw new DistributionException("Hay uno o más clientes abiertos. Cerrá todos los juegos para aplicar la actualización pendiente.");
		}
	}

	/// <summary>
	/// Each file is handled in this order: back up the installed copy, record the entry in the
	/// journal, then move the payload over it. Because the entry is written before the move, a
	/// crash right after the move can still be undone. Because the backup comes first, every entry
	/// with Existed set has a backup to copy from.
	/// </summary>
	private async Task<UpdateJournal> ActivateAsync(
		IReadOnlyList<ReleaseFile> changed,
		string payload,
		string backup,
		string journalPath,
		UpdateJournal journal,
		IProgress<DistributionProgress>? progress,
		CancellationToken cancellationToken)
	{
		progress?.Report(new DistributionProgress(DistributionProgressPhase.ActivatingClient, null, 0, changed.Count, 0, 0));
		for (int index = 0; index < changed.Count; index++)
		{
			cancellationToken.ThrowIfCancellationRequested();
			ReleaseFile file = changed[index];
			string installed = SafePath.ResolveUnderRoot(_layout.ClientCurrent, file.Path);
			string incoming = SafePath.ResolveUnderRoot(payload, file.Path);
			string previousBackup = SafePath.ResolveUnderRoot(backup, file.Path);
			bool existed = File.Exists(installed);
			if (existed)
			{
				Directory.CreateDirectory(Path.GetDirectoryName(previousBackup)!);
				File.Copy(installed, previousBackup, overwrite: true);
			}

			journal = journal with
			{
				Phase = "activating",
				Entries = journal.Entries.Concat([new JournalEntry(file.Path, existed)]).ToArray()
			};
			WriteJournal(journalPath, journal);
			Directory.CreateDirectory(Path.GetDirectoryName(installed)!);
			// The move consumes the payload file. After activation the staging payload holds only
			// files that were not moved.
			File.Move(incoming, installed, overwrite: true);
			progress?.Report(new DistributionProgress(DistributionProgressPhase.ActivatingClient, file.Path, index + 1, changed.Count, 0, 0));
		}

		return await Task.FromResult(journal);
	}

	/// <summary>
	/// A missing or committed journal makes this a no-op. Otherwise the entries are undone in
	/// reverse order: files that existed get their backup copied back, and files the release added
	/// are deleted.
	/// </summary>
	private async Task RestoreFromJournalAsync(string journalPath, string backup, CancellationToken cancellationToken)
	{
		if (!File.Exists(journalPath))
		{
			return;
		}

		UpdateJournal? journal = JsonSerializer.Deserialize<UpdateJournal>(await File.ReadAllBytesAsync(journalPath, cancellationToken));
		if (journal is null || journal.Phase == "committed")
		{
			return;
		}

		foreach (JournalEntry entry in journal.Entries.Reverse())
		{
			string installed = SafePath.ResolveUnderRoot(_layout.ClientCurrent, entry.Path);
			if (entry.Existed)
			{
				string previous = SafePath.ResolveUnderRoot(backup, entry.Path);
				Directory.CreateDirectory(Path.GetDirectoryName(installed)!);
				File.Copy(previous, installed, overwrite: true);
			}
			else if (File.Exists(installed))
			{
				File.Delete(installed);
			}
		}

		// The installed state goes back to exactly what the journal captured. When nothing was
		// installed before, it is removed.
		Directory.CreateDirectory(_layout.State);
		string installedPath = Path.Combine(_layout.State, "installed-release.json");
		if (journal.PreviousInstalledState is null)
		{
			if (File.Exists(installedPath))
			{
				File.Delete(installedPath);
			}
		}
		else
		{
			File.WriteAllText(installedPath, journal.PreviousInstalledState);
		}
	}

	/// <summary>
	/// With no rollback id the backups are dropped along with staging. Otherwise every existing
	/// rollback folder is deleted first, so only the newest one is kept.
	/// </summary>
	private void PromoteRollback(string? releaseId, string backup, IReadOnlyList<JournalEntry> entries)
	{
		if (string.IsNullOrWhiteSpace(releaseId))
		{
			return;
		}

		// The backup folder is created first so the copy also works when no replaced file existed.
		Directory.CreateDirectory(backup);
		Directory.CreateDirectory(_layout.ClientRollback);
		foreach (string current in Directory.EnumerateDirectories(_layout.ClientRollback))
		{
			Directory.Delete(current, recursive: true);
		}

		string rollback = _layout.RollbackRelease(releaseId);
		CopyDirectory(backup, rollback);
		// Paths the release added, which have no backup, are stored as RemoveOnRollback.
		// RollbackAsync deletes these after reinstalling the older release.
		string[] added = entries.Where(entry => !entry.Existed).Select(entry => entry.Path).ToArray();
		File.WriteAllText(
			Path.Combine(rollback, ".rollback-state.json"),
			JsonSerializer.Serialize(new RollbackState(added)));
	}

	/// <summary>
	/// The tree is mirrored, empty subfolders included. Files with the same relative path are
	/// overwritten, and extra files at the destination are left in place.
	/// </summary>
	private static void CopyDirectory(string source, string destination)
	{
		Directory.CreateDirectory(destination);
		foreach (string directory in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories))
		{
			Directory.CreateDirectory(Path.Combine(destination, Path.GetRelativePath(source, directory)));
		}

		foreach (string file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
		{
			string target = Path.Combine(destination, Path.GetRelativePath(source, file));
			Directory.CreateDirectory(Path.GetDirectoryName(target)!);
			File.Copy(file, target, overwrite: true);
		}
	}

	private void WriteInstalledState(ReleaseManifest manifest)
	{
		Directory.CreateDirectory(_layout.State);
		string path = Path.Combine(_layout.State, "installed-release.json");
		// The anonymous object is serialized as ReleaseId and clientVersion. The
		// temp-file-then-move step replaces the state file in a single rename.
		File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(new
		{
			manifest.ReleaseId,
			clientVersion = manifest.TargetClientVersion
		}));
		File.Move(path + ".tmp", path, overwrite: true);
	}

	/// <summary>
	/// The temp-then-move write means readers see either the previous journal or the new one, never
	/// a partly written file.
	/// </summary>
	private static void WriteJournal(string path, UpdateJournal journal)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(journal));
		File.Move(path + ".tmp", path, overwrite: true);
	}

	/// <summary>
	/// The cheap existence and length test comes first, so only files of the right size are hashed.
	/// The SHA-256 hex digest is compared with the manifest value ignoring case.
	/// </summary>
	private static async Task<bool> MatchesAsync(string path, ReleaseFile file, CancellationToken cancellationToken)
	{
		if (!File.Exists(path) || new FileInfo(path).Length != file.Size)
		{
			return false;
		}

		await using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81_920, FileOptions.Asynchronous);
		byte[] hash = await SHA256.HashDataAsync(stream, cancellationToken);
		return string.Equals(Convert.ToHexString(hash), file.Sha256, StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// The phase moves from prepared to activating to committed. Only committed stops
	/// RestoreFromJournalAsync.
	/// </summary>
	private sealed record UpdateJournal(string OperationId, string? ReleaseId, string Phase, IReadOnlyList<JournalEntry> Entries, string? PreviousInstalledState);

	/// <summary>
	/// Existed decides whether restore copies a backup back (true) or deletes the installed file
	/// (false).
	/// </summary>
	private sealed record JournalEntry(string Path, bool Existed);
	private sealed record RollbackState(IReadOnlyList<string> RemoveOnRollback);

	private sealed class LocalDirectoryDownloader : IArtifactDownloader
	{
		private string _sourceRoot;
		private string _fallbackRoot;
		public LocalDirectoryDownloader(string sourceRoot, string fallbackRoot)
		{
			_sourceRoot = sourceRoot;
			_fallbackRoot = fallbackRoot;
		}

		public async Task DownloadAsync(Uri source, string destination, long existingLength, Action<long>? reportBytes, CancellationToken cancellationToken)
		{
			// The relative file path is taken from the URL path alone; the host part is not used.
			string relative = Uri.UnescapeDataString(source.AbsolutePath.TrimStart('/'));
			string path = SafePath.ResolveUnderRoot(_sourceRoot, relative);
			if (!File.Exists(path))
			{
				path = SafePath.ResolveUnderRoot(_fallbackRoot, relative);
			}

			Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
			await using FileStream input = File.OpenRead(path);
			await using FileStream output = File.Create(destination);
			await input.CopyToAsync(output, cancellationToken);
		}
	}
}
