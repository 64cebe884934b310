using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace PrescriptionGatewayService.Services;

/// <summary>
/// Watches a directory for new, matching files and hands each file to a handler.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="FileSystemWatcher"/> delivers notifications on thread pool threads and can miss events (e.g. when its
/// buffer overflows or the directory is temporarily unavailable), therefore every watcher also rescans its directory
/// at startup, after buffer overflows and after the watcher was recreated.
/// </para>
/// <para>
/// Files the handler leaves in place are picked up again by <see cref="Sweep"/>, which rescans the directory and
/// hands such files to the handler again once they haven't been given to it for a while; files that stay too long
/// are passed to an expiry callback instead.
/// </para>
/// </remarks>
public sealed class DirectoryWatcher : IDisposable
{
    /// <summary>
    /// Name of the subdirectory unprocessable files are moved to (inside the watched directory).
    /// </summary>
    public const string FailedSubdirectory = ".failed";

    /// <summary>
    /// Name of the subdirectory processed files are kept in (inside the watched directory).
    /// </summary>
    public const string SentSubdirectory = ".sent";

    /// <summary>
    /// Name of the subdirectory files are written to first (inside the watched directory, so that renaming a file
    /// into the watched directory stays on the same file system and is atomic).
    /// </summary>
    public const string TmpSubdirectory = ".tmp";

    /// <summary>
    /// Size of the buffer handed to <see cref="FileSystemWatcher"/>, which delivers events via its internal buffer.
    /// When the buffer overflows the whole directory has to be rescanned.
    /// </summary>
    private const int InternalBufferSize = 65536;

    private static readonly TimeSpan RecreateDelay = TimeSpan.FromSeconds(5);

    private readonly ILogger _logger;
    private readonly string _directory;
    private readonly string _filter;
    private readonly string _description;
    private readonly Action<string> _onFileCreated;
    private readonly object _lock = new();
    /// <summary>
    /// Keys are full paths compared case-insensitively, matching the file system, so the paths from
    /// the watcher and from GetFiles map to the same entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _dispatches = new(StringComparer.OrdinalIgnoreCase);
    private FileSystemWatcher? _watcher;
    private Timer? _recreateTimer;
    private int _recreateAttempts;
    private bool _disposed;

    /// <summary>
    /// A file that is still there this long after it was last dispatched is dispatched again by <see cref="Sweep"/>.
    /// </summary>
    private static readonly TimeSpan RedispatchAfter = TimeSpan.FromMinutes(10);

    /// <param name="logger">Logger to use.</param>
    /// <param name="directory">Directory to watch (created if it doesn't exist).</param>
    /// <param name="filter">File name filter, e.g. "*.xml".</param>
    /// <param name="description">Human readable description of the watched directory, for logging.</param>
    /// <param name="onFileCreated">Called with the full path of each new file.</param>
    public DirectoryWatcher(ILogger logger, string directory, string filter, string description, Action<string> onFileCreated)
    {
        _logger = logger;
        _directory = directory;
        _filter = filter;
        _description = description;
        _onFileCreated = onFileCreated;
    }

    /// <summary>
    /// The watched directory.
    /// </summary>
    public string Directory => _directory;

    /// <summary>
    /// The identity of the watched directory, captured when watching started. Null until <see cref="Start"/>
    /// succeeded.
    /// </summary>
    public ExchangeDirectoryIdentity? Identity { get; private set; }

    /// <summary>
    /// Starts watching the directory and processes files that are already there.
    /// </summary>
    public void Start()
    {
        try
        {
            if (!System.IO.Directory.Exists(_directory))
            {
                System.IO.Directory.CreateDirectory(_directory);
            }

            // Captured before the watcher exists so that Quarantine and Discard can later check
            // that a path still lies in this very directory.
            Identity = ExchangeDirectoryIdentity.Capture(_directory);
            CreateWatcher();
            _logger.LogInformation("Watching {Description} directory: {Dir}", _description, _directory);
            // Rescanning after the watcher is running catches files created before it started; a
            // file arriving in between may be dispatched twice, so handlers must tolerate
            // duplicates.
            Rescan();
        }
        catch (Exception ex)
        {
            // Don't give up: the folder might only become available later (e.g. once its drive is mounted).
            // The retry loop (see ScheduleRecreate/TryRecreate) picks it up again once the directory can be
            // created and watched.
            _logger.LogError(ex, "{Description} directory {Dir} is not available; will retry every {Seconds}s until it is", _description, _directory, RecreateDelay.TotalSeconds);
            ScheduleRecreate();
        }
    }

    /// <summary>
    /// Hands all existing files that match the filter to the handler.
    /// </summary>
    public void Rescan()
    {
        try
        {
            if (!System.IO.Directory.Exists(_directory))
            {
                return;
            }

            foreach (var path in System.IO.Directory.GetFiles(_directory, _filter))
            {
                SafeInvoke(path);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error scanning {Description} directory: {Dir}", _description, _directory);
        }
    }

    private void CreateWatcher()
    {
        lock (_lock)
        {
            if (_disposed)
            {
                return;
            }

            // Replaces any previous watcher so that only one delivers events.
            DisposeWatcher();
            var watcher = new FileSystemWatcher(_directory)
            {
                Filter = _filter,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                InternalBufferSize = InternalBufferSize
            };
            // Only Created is handled; a file appearing by rename into the folder raises Renamed
            // and is picked up by the next Sweep or Rescan instead.
            watcher.Created += (_, e) => SafeInvoke(e.FullPath);
            watcher.Error += OnWatcherError;
            watcher.EnableRaisingEvents = true;
            _watcher = watcher;
        }
    }

    private void OnWatcherError(object sender, ErrorEventArgs e)
    {
        var ex = e.GetException();
        if (ex is InternalBufferOverflowException)
        {
            _logger.LogWarning("{Description} watcher buffer overflow (too many files at once); rescanning {Dir}", _description, _directory);
            // After an overflow the watcher keeps running; only the lost events have to be
            // recovered by scanning.
            Rescan();
        }
        else
        {
            _logger.LogError(ex, "{Description} watcher failed; recreating in {Seconds}s: {Dir}", _description, RecreateDelay.TotalSeconds, _directory);
            ScheduleRecreate();
        }
    }

    private void ScheduleRecreate()
    {
        lock (_lock)
        {
            if (_disposed)
            {
                return;
            }

            DisposeWatcher();
            // Each retry replaces the single one-shot timer, so at most one recreation is pending
            // at a time.
            _recreateTimer?.Dispose();
            // Timeout.InfiniteTimeSpan makes the timer fire once; TryRecreate schedules the next
            // attempt itself on failure.
            _recreateTimer = new Timer(_ => TryRecreate(), null, RecreateDelay, Timeout.InfiniteTimeSpan);
        }
    }

    private void TryRecreate()
    {
        try
        {
            if (!System.IO.Directory.Exists(_directory))
            {
                System.IO.Directory.CreateDirectory(_directory);
            }

            Identity = ExchangeDirectoryIdentity.Capture(_directory);
            CreateWatcher();
            _logger.LogInformation("{Description} watcher (re)created after {Attempts} attempt(s): {Dir}", _description, _recreateAttempts + 1, _directory);
            // Reset only after success, so the attempt count in the log covers one whole outage.
            _recreateAttempts = 0;
            Rescan();
        }
        catch (Exception ex)
        {
            _recreateAttempts++;
            // With the 5 s delay, warnings appear on the first failure and then every 60 attempts,
            // about every five minutes; the rest go to debug.
            if (_recreateAttempts == 1 || _recreateAttempts % 60 == 0)
            {
                _logger.LogWarning(ex, "Could not (re)create {Description} watcher for {Dir} (attempt {Attempts}); retrying every {Seconds}s", _description, _directory, _recreateAttempts, RecreateDelay.TotalSeconds);
            }
            else
            {
                _logger.LogDebug("Could not (re)create {Description} watcher for {Dir} (attempt {Attempts}): {Error}", _description, _directory, _recreateAttempts, ex.Message);
            }

            ScheduleRecreate();
        }
    }

    /// <summary>
    /// Runs the action up to three times. Returns the action's result once it's done, or the last result after
    /// all retries. Files appear in watched directories before writers are done with them, so handlers can't
    /// assume that the file is readable right away.
    /// </summary>
    public static InboundReadOutcome ProcessWithRetry(ILogger logger, string description, string path, Func<string, InboundReadOutcome> process)
    {
        const int maxAttempts = 3;
        // Only read if maxAttempts were zero; every loop pass overwrites it.
        var result = InboundReadOutcome.Done;
        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            result = process(path);
            if (result == InboundReadOutcome.Done)
            {
                return result;
            }

            if (attempt < maxAttempts)
            {
                logger.LogDebug("{Description} file not ready yet (attempt {Attempt}/{Max}), retrying: {File}", description, attempt, maxAttempts, path);
                // Waits 300 ms, then 600 ms; no wait after the last attempt, so one call blocks at
                // most about 0.9 s plus the three handler runs.
                Thread.Sleep(300 * attempt);
            }
        }

        return result;
    }

    /// <summary>
    /// Whether the file seems written completely already judging from its last write time (older than a minute).
    /// </summary>
    public static bool IsSettled(string path)
    {
        try
        {
            return DateTime.UtcNow - File.GetLastWriteTimeUtc(path) > TimeSpan.FromMinutes(1);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Rescans the directory: files that haven't been given to the handler for a while (see
    /// <see cref="RedispatchAfter"/>) are handed to it again, and previously dispatched files whose last write time
    /// is older than <paramref name="maxAge"/> are passed to <paramref name="onExpired"/> instead. Entries of files
    /// that are gone are removed from the dispatch bookkeeping.
    /// </summary>
    public void Sweep(TimeSpan maxAge, Action<string> onExpired)
    {
        try
        {
            if (!System.IO.Directory.Exists(_directory))
            {
                return;
            }

            var now = DateTime.UtcNow;
            var files = System.IO.Directory.GetFiles(_directory, _filter);
            var paths = new HashSet<string>(files, StringComparer.OrdinalIgnoreCase);
            foreach (var stalePath in _dispatches.Keys)
            {
                if (!paths.Contains(stalePath))
                {
                    // Removing while enumerating is fine for ConcurrentDictionary, whose
                    // enumeration tolerates concurrent changes.
                    _dispatches.TryRemove(stalePath, out _); // file is gone (processed, deleted or moved)
                }
            }

            foreach (var path in files)
            {
                var recentlyDispatched = _dispatches.TryGetValue(path, out var lastDispatch);
                // Files the handler got less than RedispatchAfter ago are left alone, so a file
                // still being processed isn't handed over a second time.
                if (recentlyDispatched && now - lastDispatch < RedispatchAfter)
                {
                    continue; // given to the handler recently and still there
                }

                DateTime lastWrite;
                try
                {
                    lastWrite = File.GetLastWriteTimeUtc(path);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    continue; // no longer there, or not readable right now
                }

                // Only files that were dispatched before can expire; an old file seen for the
                // first time, e.g. after a restart, is given to the handler once. Age is measured
                // from the last write, not from the first dispatch.
                if (recentlyDispatched && now - lastWrite > maxAge)
                {
                    try
                    {
                        onExpired(path);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error expiring {Description} file: {File}", _description, path);
                    }
                }
                else
                {
                    SafeInvoke(path);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error sweeping {Description} directory: {Dir}", _description, _directory);
        }
    }

    /// <summary>
    /// Moves the file to the directory's <c>.failed</c> subdirectory (timestamped name) and logs why.
    /// Returns whether the file was moved; false when it's no longer inside the watched directory, no longer
    /// there or can't be moved.
    /// </summary>
    public bool Quarantine(string filePath, string reason)
    {
        try
        {
            // The directory may have been swapped for a different one (e.g. a junction) since
            // watching started; moving then could touch files elsewhere.
            if (Identity?.StillContains(filePath) != true)
            {
                _logger.LogWarning(
                    "Not moving {Description} file {File} to {Failed}: it is no longer inside the watched directory {Directory}",
                    _description, filePath, FailedSubdirectory, Identity?.FullPath);
                return false;
            }

            if (!File.Exists(filePath))
            {
                return false;
            }

            var failedDirectory = ExchangeFileGuard.EnsureWorkingSubdirectory(_directory, FailedSubdirectory);
            // The move keeps the original write time, so the current time is set explicitly;
            // retention in .failed then counts from quarantining, not from the file's creation.
            var lastWrite = DateTime.UtcNow;
            // The timestamp prefix keeps repeated failures of the same name apart, down to the
            // second; overwrite covers two in the same second.
            var destination = Path.Combine(failedDirectory, $"{lastWrite:yyyyMMdd-HHmmss}_{Path.GetFileName(filePath)}");
            File.Move(filePath, destination, overwrite: true);
            File.SetLastWriteTimeUtc(destination, lastWrite); // keep the age for cleaning up .failed later

            // The file is gone from the watched directory, so Sweep would otherwise drop the entry
            // anyway; removing it here keeps a re-created file of that name from counting as
            // already dispatched.
            _dispatches.TryRemove(filePath, out _);
            _logger.LogWarning("{Description} file moved to {Failed}: {Reason}. File: {File}", _description, FailedSubdirectory, reason, destination);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error moving {Description} file to {Failed}: {File}", _description, FailedSubdirectory, filePath);
            return false;
        }
    }

    /// <summary>
    /// Deletes the file from the watched directory without keeping a copy.
    /// </summary>
    public void Discard(string filePath, string reason)
    {
        try
        {
            if (Identity?.StillContains(filePath) != true || !File.Exists(filePath))
            {
                return;
            }

            File.Delete(filePath);
            _dispatches.TryRemove(filePath, out _);
            _logger.LogWarning("{Description} file deleted: {Reason}. File: {File}", _description, reason, filePath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting {Description} file: {File}", _description, filePath);
        }
    }

    /// <summary>
    /// Deletes files from the directory's <c>.failed</c> and <c>.sent</c> subdirectories that haven't been written
    /// for longer than the given retention. <c>.tmp</c> leftovers are removed after a day.
    /// </summary>
    public void CleanupWorkingSubdirectories(TimeSpan retention)
    {
        DeleteOlderThan(_logger, Path.Combine(_directory, FailedSubdirectory), retention);
        DeleteOlderThan(_logger, Path.Combine(_directory, SentSubdirectory), retention);
        // .tmp files are partial writes, so they don't need the longer retention.
        DeleteOlderThan(_logger, Path.Combine(_directory, TmpSubdirectory), TimeSpan.FromDays(1));
    }

    /// <summary>
    /// How many files the watched directory (matching the filter) and its <c>.failed</c> subdirectory currently
    /// contain.
    /// </summary>
    public Models.ExchangeDirectoryFileCounts CountFiles() => new()
    {
        Pending = CountFilesIn(_directory, _filter),
        Failed = CountFilesIn(Path.Combine(_directory, FailedSubdirectory), "*")
    };

    private static int CountFilesIn(string directory, string filter)
    {
        try
        {
            // A junction in place of .failed is not counted, matching DeleteOlderThan, which won't
            // clean it.
            return System.IO.Directory.Exists(directory) && !ExchangeFileGuard.IsReparsePoint(directory)
                ? System.IO.Directory.GetFiles(directory, filter).Length
                : 0;
        }
        catch
        {
            return 0; // directory gone or not accessible right now
        }
    }

    /// <summary>
    /// Deletes files in the directory that haven't been written for longer than the given retention
    /// (returns how many). Missing directories, junctions and locked files are skipped.
    /// </summary>
    public static int DeleteOlderThan(ILogger logger, string directory, TimeSpan maxAge)
    {
        try
        {
            if (!System.IO.Directory.Exists(directory))
            {
                return 0;
            }

            // Following a junction would delete old files in whatever directory it points to.
            if (ExchangeFileGuard.IsReparsePoint(directory))
            {
                logger.LogWarning("Not cleaning {Dir}: it is a junction or symbolic link", directory);
                return 0;
            }

            var cutoff = DateTime.UtcNow - maxAge;
            var deleted = 0;
            foreach (var path in System.IO.Directory.GetFiles(directory))
            {
                try
                {
                    // Files written within the retention, or exactly at the cutoff, are kept; for
                    // example with 30 days retention a file written 30 days and 1 second ago is
                    // deleted.
                    if (File.GetLastWriteTimeUtc(path) >= cutoff)
                    {
                        continue;
                    }

                    File.Delete(path);
                    deleted++;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    logger.LogDebug("Could not delete old file {File}: {Error}", path, ex.Message);
                }
            }

            if (deleted > 0)
            {
                // Days are truncated, so a retention below one day is logged as 0.
                logger.LogInformation("Deleted {Count} file(s) older than {Days} day(s) from {Dir}", deleted, (int)maxAge.TotalDays, directory);
            }

            return deleted;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error cleaning up {Dir}", directory);
            return 0;
        }
    }

    /// <summary>
    /// Hands the file to the handler, containing exceptions so that the watcher keeps working.
    /// Records the dispatch time for <see cref="Sweep"/>.
    /// </summary>
    private void SafeInvoke(string path)
    {
        // Recorded before the handler runs, so a handler that throws or runs long is still not
        // redispatched by Sweep for RedispatchAfter.
        _dispatches[path] = DateTime.UtcNow;
        try
        {
            _onFileCreated(path);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unhandled error processing {Description} file: {File}", _description, path);
        }
    }

    private void DisposeWatcher()
    {
        var watcher = _watcher;
        _watcher = null;
        if (watcher == null)
        {
            return;
        }

        try
        {
            // Events are switched off first so no more callbacks arrive while the watcher is torn
            // down.
            watcher.EnableRaisingEvents = false;
            watcher.Error -= OnWatcherError;
            watcher.Dispose();
        }
        catch
        {
            // Disposing an already broken watcher can fail; nothing to do about it here.
        }
    }

    /// <summary>
    /// Stops watching and releases all resources.
    /// </summary>
    public void Dispose()
    {
        lock (_lock)
        {
            // Set under the lock so that a concurrent CreateWatcher or ScheduleRecreate sees it
            // and does nothing afterwards.
            _disposed = true;
            _recreateTimer?.Dispose();
            _recreateTimer = null;
            DisposeWatcher();
        }
    }
}
