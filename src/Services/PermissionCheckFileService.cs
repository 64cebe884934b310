/*
 * Writes permission check request files and watches a directory for permission check responses,
 * raising PermissionCheckResponseReceived for each valid one. Requests go through the same
 * write-to-temp-then-move pattern as the other exchange services. Because the check id is used as
 * the file name, it is first checked to be a single safe file name. Unusable responses are
 * discarded through the watcher rather than quarantined. Stale responses are swept after a fixed
 * five minutes. StartWatching must run before the inbound, sweep, cleanup, count and delete
 * members have any effect.
 */
using Newtonsoft.Json;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;
using PrescriptionGatewayService.Configuration;
using PrescriptionGatewayService.Models;

namespace PrescriptionGatewayService.Services
{
    /// <summary>
    /// Event for permission check responses received
    /// </summary>
    public class PermissionCheckResponseEventArgs : EventArgs
    {
        /// <summary>
        /// Subscribers find the check id in ResponseFile.CheckId, because these event args carry no
        /// separate id.
        /// </summary>
        public PermissionCheckResponseFile ResponseFile { get; set; } = new();
        /// <summary>
        /// Path to pass back to DeleteResponseFile after handling.
        /// </summary>
        public string FilePath { get; set; } = string.Empty;
    }

    /// <summary>
    /// Service for writing permission check request files and watching response files
    /// </summary>
    public class PermissionCheckFileService : IDisposable
    {
        private readonly ILogger<PermissionCheckFileService> _logger;
        private readonly PrescriptionGatewaySettings _appSettings;
        /// <summary>
        /// Null until StartWatching runs.
        /// </summary>
        private DirectoryWatcher? _responseWatcher;

        /// <summary>
        /// Null without a watcher, which makes DeleteResponseFile refuse to delete anything.
        /// </summary>
        private ExchangeDirectoryIdentity? WatchedDirectory => _responseWatcher?.Identity;

        public event EventHandler<PermissionCheckResponseEventArgs>? PermissionCheckResponseReceived;

        /// <summary>
        /// Fixed age after which SweepResponseFiles removes a response that no one has handled.
        /// </summary>
        private static readonly TimeSpan ResponseMaxAge = TimeSpan.FromMinutes(5);

        public PermissionCheckFileService(
            ILogger<PermissionCheckFileService> logger,
            IOptions<PrescriptionGatewaySettings> appSettings)
        {
            _logger = logger;
            _appSettings = appSettings.Value;
        }

        /// <summary>
        /// Writes a permission check request to the output directory.
        /// </summary>
        public void WritePermissionCheckRequest(PermissionCheckRequestFile request, string outputDir)
        {
            // The working subdirectory is ensured before the check id is validated, so it exists
            // even if the write is then rejected.
            var tmpDirectory = ExchangeFileGuard.EnsureWorkingSubdirectory(outputDir, DirectoryWatcher.TmpSubdirectory);
            var envelope = new FileEnvelope<PermissionCheckRequestFile>
            {
                Type = FileEnvelopeTypes.PermissionCheckRequest,
                Version = _appSettings.FileVersions.PermissionCheckRequest,
                Data = request
            };

            // Example: a check id of "a/b" gives "a/b.json". The slash is an invalid file name
            // character and GetFileName returns "b.json", so either test rejects it.
            var fileName = $"{request.CheckId}.json";

            // The check id becomes a file name, so it must be a single safe file name segment
            if (fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                !string.Equals(Path.GetFileName(fileName), fileName, StringComparison.Ordinal))
            {
                throw new InvalidOperationException($"Permission check id is not a safe file name: '{request.CheckId}'");
            }
            var tmpPath = Path.Combine(tmpDirectory, fileName);
            var finalPath = Path.Combine(outputDir, fileName);

            var jsonContent = JsonConvert.SerializeObject(envelope, Formatting.Indented);
            File.WriteAllText(tmpPath, jsonContent);
            // An existing request with the same check id is replaced.
            File.Move(tmpPath, finalPath, overwrite: true);

            _logger.LogInformation("Permission check request {CheckId} written to {Path} (patient: {PatientIdentifier})",
                request.CheckId, finalPath, request.PatientIdentifier);
        }

        /// <summary>
        /// Starts watching the permission check response directory for new files.
        /// </summary>
        /// <param name="responseInputDir">The directory to watch for response files</param>
        public void StartWatching(string responseInputDir)
        {
            // Only one watcher stays active, and deletes are then checked against the new
            // directory.
            _responseWatcher?.Dispose();
            _responseWatcher = new DirectoryWatcher(_logger, responseInputDir, "*.json", "permission check response", OnResponseFileCreated);
            _responseWatcher.Start();
        }

        public void DeleteResponseFile(string filePath)
        {
            try
            {
                // The comparison with != true also covers the case where no watcher exists,
                // because the null-conditional result is then null.
                if (WatchedDirectory?.StillContains(filePath) != true)
                {
                    _logger.LogWarning("Not deleting permission check response file {File}: it is no longer inside the watched directory {Directory} (directory replaced or redirected?)",
                        filePath, WatchedDirectory?.FullPath);
                    return;
                }

                // A missing file is ignored without a log line.
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                    _logger.LogInformation("Permission check response file deleted: {File}", filePath);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and never rethrown to the caller.
                _logger.LogError(ex, "Error deleting permission check response file: {File}", filePath);
            }
        }

        private void OnResponseFileCreated(string fullPath)
        {
            // The outcome follows the same Done, NotReady and Malformed contract as
            // ProcessResponseFile.
            var outcome = DirectoryWatcher.ProcessWithRetry(_logger, "Permission check response", fullPath, ProcessResponseFile);
            if (outcome == InboundReadOutcome.Done) return;

            // A structurally invalid response can never match a pending request
            if (outcome == InboundReadOutcome.Malformed && DirectoryWatcher.IsSettled(fullPath))
            {
                // Discarded, not quarantined, once IsSettled reports true for the path.
                DiscardResponseFile(fullPath, "not a valid JSON file");
                return;
            }

            // Reached for NotReady, or for Malformed while the file is not yet settled. The file
            // is left for the next sweep.
            _logger.LogWarning("Could not read permission check response file, will retry on the next sweep: {File}", fullPath);
        }

        private InboundReadOutcome ProcessResponseFile(string filePath)
        {
            try
            {
                // A file that has already gone counts as handled.
                if (!File.Exists(filePath)) return InboundReadOutcome.Done;

                FileEnvelope<PermissionCheckResponseFile>? envelope;
                try
                {
                    envelope = JsonConvert.DeserializeObject<FileEnvelope<PermissionCheckResponseFile>>(File.ReadAllText(filePath));
                }
                catch (IOException)
                {
                    // A locked or unreadable file is reported as NotReady so it can be tried
                    // again.
                    return InboundReadOutcome.NotReady;
                }
                catch (JsonException)
                {
                    // Malformed content is handled by the caller, which discards it once the file
                    // is settled.
                    return InboundReadOutcome.Malformed;
                }

                // Empty content or a literal null produces no envelope and is discarded at once.
                if (envelope == null)
                {
                    DiscardResponseFile(filePath, "empty file or no envelope");
                    return InboundReadOutcome.Done;
                }

                // The type is compared case-insensitively, and any other type is discarded.
                if (!string.Equals(envelope.Type, FileEnvelopeTypes.PermissionCheckResponse, StringComparison.OrdinalIgnoreCase))
                {
                    DiscardResponseFile(filePath, $"unexpected type '{envelope.Type}' (expected '{FileEnvelopeTypes.PermissionCheckResponse}')");
                    return InboundReadOutcome.Done;
                }

                var supportedVersion = _appSettings.FileVersions.PermissionCheckResponse;
                // A mismatch only warns. The response is still delivered.
                if (!string.Equals(envelope.Version, supportedVersion, StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogWarning("Version mismatch in permission check response file: got '{Actual}', expected '{Expected}'. File: {File}",
                        envelope.Version, supportedVersion, filePath);
                }

                var response = envelope.Data;
                // The check id only has to be non-empty here, and no format is enforced on inbound
                // responses.
                if (response == null || string.IsNullOrEmpty(response.CheckId))
                {
                    DiscardResponseFile(filePath, "invalid or missing check_id");
                    return InboundReadOutcome.Done;
                }

                _logger.LogInformation("Permission check response file received: {CheckId} (v{Version})",
                    response.CheckId, envelope.Version);

                // Handlers run synchronously. An exception they throw is caught below and the file
                // is reported as Done.
                PermissionCheckResponseReceived?.Invoke(this, new PermissionCheckResponseEventArgs
                {
                    ResponseFile = response,
                    FilePath = filePath
                });

                return InboundReadOutcome.Done;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error processing permission check response file: {File}", filePath);
                // Reporting Done keeps an unexpected failure from starting another retry on this
                // pass.
                return InboundReadOutcome.Done;
            }
        }

        /// <summary>
        /// Removes a response file that is not usable: malformed JSON, a wrong type, or a
        /// missing check id.
        /// </summary>
        private void DiscardResponseFile(string filePath, string reason)
        {
            // Does nothing before StartWatching.
            _responseWatcher?.Discard(filePath, reason);
        }

        /// <summary>
        /// Removes permission check response files that have been left untouched for longer than
        /// <see cref="ResponseMaxAge"/>.
        /// </summary>
        public void SweepResponseFiles()
        {
            // Uses the fixed five-minute ResponseMaxAge instead of a caller-supplied age.
            _responseWatcher?.Sweep(ResponseMaxAge, path => DiscardResponseFile(path, "left over after the check expired"));
        }

        /// <summary>
        /// Removes leftover files from the watched directory's working subdirectories
        /// once they have been stored longer than <paramref name="retention"/>.
        /// </summary>
        public void CleanupWorkingSubdirectories(TimeSpan retention)
        {
            // Delegates to the watcher, and does nothing when none exists.
            _responseWatcher?.CleanupWorkingSubdirectories(retention);
        }

        /// <summary>
        /// Counts the files currently sitting in the permission check response input directory.
        /// </summary>
        public ExchangeDirectoryFileCounts? CountResponseFiles() => _responseWatcher?.CountFiles();

        /// <summary>
        /// Releases the current watcher, if one was started.
        /// </summary>
        public void Dispose()
        {
            _responseWatcher?.Dispose();
        }
    }
}
