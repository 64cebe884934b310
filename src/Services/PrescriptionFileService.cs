using Newtonsoft.Json;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;
using PrescriptionGatewayService.Configuration;
using PrescriptionGatewayService.Models;

namespace PrescriptionGatewayService.Services
{
    /// <summary>
    /// Service for writing prescription files to disk and watching status files
    /// </summary>
    public class PrescriptionFileService : IDisposable
    {
        private readonly ILogger<PrescriptionFileService> _logger;
        private readonly PrescriptionGatewaySettings _appSettings;
        private DirectoryWatcher? _statusWatcher;

        private ExchangeDirectoryIdentity? WatchedDirectory => _statusWatcher?.Identity;

        /// <summary>
        /// Prescription states accepted in a status file.
        /// </summary>
        private static readonly HashSet<string> AllowedPrescriptionStatuses = new(StringComparer.OrdinalIgnoreCase)
        {
            "in_progress", "ready", "needs_clarification", "transmitted", "deleted"
        };

        /// <summary>
        /// Event raised when a status file has been read from the input directory
        /// </summary>
        public event EventHandler<StatusFileEventArgs>? StatusFileReceived;

        public PrescriptionFileService(
            ILogger<PrescriptionFileService> logger,
            IOptions<PrescriptionGatewaySettings> appSettings)
        {
            _logger = logger;
            _appSettings = appSettings.Value;
        }

        /// <summary>
        /// Writes a prescription to the output directory as JSON file.
        /// Atomic: written to <c>.tmp</c> first, then moved into place, so no partial file
        /// is ever seen.
        /// </summary>
        public void WritePrescription(Prescription prescription, string outputDir)
        {
            if (!ExchangeFileGuard.IsCanonicalUuid(prescription.Uuid))
            {
                throw new InvalidOperationException($"Prescription uuid is not a valid UUID: '{prescription.Uuid}'");
            }

            // Uuid validated above, so the file name is a single segment inside outputDir.
            var tmpDirectory = ExchangeFileGuard.EnsureWorkingSubdirectory(outputDir, DirectoryWatcher.TmpSubdirectory);
            var envelope = new FileEnvelope<Prescription>
            {
                Type = FileEnvelopeTypes.Prescription,
                Version = _appSettings.FileVersions.Prescription,
                Data = prescription
            };

            var fileName = $"{prescription.Uuid}.json";
            var tmpPath = Path.Combine(tmpDirectory, fileName);
            var finalPath = Path.Combine(outputDir, fileName);

            var jsonContent = JsonConvert.SerializeObject(envelope, Formatting.Indented);
            File.WriteAllText(tmpPath, jsonContent);
            // A rewrite of the same prescription replaces the earlier file in one step.
            File.Move(tmpPath, finalPath, overwrite: true);

            _logger.LogInformation("Prescription {Uuid} written to {Path}", prescription.Uuid, finalPath);
        }

        /// <summary>
        /// Starts watching the prescription status directory for new files.
        /// </summary>
        /// <param name="statusInputDir">The directory to watch for status files</param>
        public void StartWatching(string statusInputDir)
        {
            // Only one status watcher is kept. Later quarantines and sweeps target the new
            // directory.
            _statusWatcher?.Dispose();
            _statusWatcher = new DirectoryWatcher(_logger, statusInputDir, "*.json", "prescription status", OnStatusFileCreated);
            _statusWatcher.Start();
        }

        private void OnStatusFileCreated(string fullPath)
        {
            var outcome = DirectoryWatcher.ProcessWithRetry(_logger, "Status", fullPath, ProcessStatusFile);
            if (outcome == InboundReadOutcome.Done) return;

            // Malformed JSON never heals by retrying - move it out of the watched directory.
            if (outcome == InboundReadOutcome.Malformed && DirectoryWatcher.IsSettled(fullPath))
            {
                // Quarantined only after IsSettled confirms nobody is still writing the file.
                QuarantineStatusFile(fullPath, "not a valid JSON file");
                return;
            }

            _logger.LogWarning("Could not read status file, will retry on the next sweep: {File}", fullPath);
        }

        private InboundReadOutcome ProcessStatusFile(string filePath)
        {
            try
            {
                // Already removed by an earlier pass or a sweep; that counts as done.
                if (!File.Exists(filePath)) return InboundReadOutcome.Done;

                // Kept as the uuid fallback for files whose payload carries no uuid.
                var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(filePath);

                FileEnvelope<StatusUpdateRequest>? envelope;
                try
                {
                    envelope = JsonConvert.DeserializeObject<FileEnvelope<StatusUpdateRequest>>(File.ReadAllText(filePath));
                }
                catch (IOException)
                {
                    // Locked or only partly written - worth another look in a moment
                    return InboundReadOutcome.NotReady;
                }
                catch (JsonException)
                {
                    return InboundReadOutcome.Malformed;
                }

                // Empty text or a literal null deserializes to null.
                if (envelope == null)
                {
                    QuarantineStatusFile(filePath, "empty file or no envelope");
                    return InboundReadOutcome.Done;
                }

                if (!string.Equals(envelope.Type, FileEnvelopeTypes.PrescriptionStatus, StringComparison.OrdinalIgnoreCase))
                {
                    QuarantineStatusFile(filePath, $"unexpected type '{envelope.Type}' (expected '{FileEnvelopeTypes.PrescriptionStatus}')");
                    return InboundReadOutcome.Done;
                }

                var supportedVersion = _appSettings.FileVersions.PrescriptionStatus;
                // A version mismatch warns but does not reject the file.
                if (!string.Equals(envelope.Version, supportedVersion, StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogWarning("Version mismatch in status file: got '{Actual}', expected '{Expected}'. File: {File}",
                        envelope.Version, supportedVersion, filePath);
                }

                var statusUpdate = envelope.Data;
                // Status is required; it is checked against the allowed set only after the uuid.
                if (statusUpdate == null || string.IsNullOrEmpty(statusUpdate.Status))
                {
                    QuarantineStatusFile(filePath, "missing data or status");
                    return InboundReadOutcome.Done;
                }

                // A status message is usable even without a uuid: the file name carries it
                var uuid = !string.IsNullOrEmpty(statusUpdate.Uuid) ? statusUpdate.Uuid : fileNameWithoutExtension;

                // The uuid from the file name is held to the same canonical form, so a file named
                // e.g. "abc.json" without a uuid in the payload is quarantined.
                if (!ExchangeFileGuard.IsCanonicalUuid(uuid))
                {
                    QuarantineStatusFile(filePath, $"invalid prescription UUID '{uuid}'");
                    return InboundReadOutcome.Done;
                }

                // Statuses outside the set are quarantined, never forwarded.
                if (!AllowedPrescriptionStatuses.Contains(statusUpdate.Status))
                {
                    QuarantineStatusFile(filePath, $"unsupported status '{statusUpdate.Status}' " +
                        $"(allowed: {string.Join(", ", AllowedPrescriptionStatuses)}; " +
                        "'error' was removed in API v1 — use 'deleted', or per-medication quantity=0 for not_dispensed)");
                    return InboundReadOutcome.Done;
                }

                _logger.LogInformation("Status file received: {Uuid} -> {Status} (v{Version}){NewPrescription}",
                    uuid, statusUpdate.Status, envelope.Version, statusUpdate.IsNewPrescription == true ? " [new prescription created in EDV]" : string.Empty);

                // Handlers run synchronously; an exception from one is caught below and the file
                // stays for the sweep.
                StatusFileReceived?.Invoke(this, new StatusFileEventArgs
                {
                    Uuid = uuid,
                    StatusUpdate = statusUpdate,
                    FilePath = filePath
                });

                return InboundReadOutcome.Done;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error processing status file: {File}", filePath);
                // Done prevents retrying an unexpected failure; the sweep deals with the leftover
                // file.
                return InboundReadOutcome.Done;
            }
        }

        /// <summary>
        /// Moves an unusable status file out of the watched directory.
        /// </summary>
        public void QuarantineStatusFile(string filePath, string reason)
        {
            _statusWatcher?.Quarantine(filePath, reason);
        }

        /// <summary>
        /// Moves out status files that have been left untouched for longer than
        /// <paramref name="maxAge"/>.
        /// </summary>
        public void SweepStatusFiles(TimeSpan maxAge)
        {
            _statusWatcher?.Sweep(maxAge, path =>
                QuarantineStatusFile(path, $"not forwarded within {(int)maxAge.TotalDays} day(s)"));
        }

        /// <summary>
        /// Removes leftover files from the watched directory's working subdirectories
        /// once they have been stored longer than <paramref name="retention"/>.
        /// </summary>
        public void CleanupWorkingSubdirectories(TimeSpan retention)
        {
            _statusWatcher?.CleanupWorkingSubdirectories(retention);
        }

        /// <summary>
        /// Counts the files currently sitting in the prescription status exchange directory.
        /// </summary>
        public ExchangeDirectoryFileCounts? CountStatusFiles() => _statusWatcher?.CountFiles();

        /// <summary>
        /// Deletes a status file after it has been successfully processed
        /// </summary>
        public void DeleteStatusFile(string filePath)
        {
            try
            {
                // Deletion happens only while the file is still inside the directory being
                // watched; a missing watcher also blocks it.
                if (WatchedDirectory?.StillContains(filePath) != true)
                {
                    _logger.LogWarning("Not deleting status file {File}: it is no longer inside the watched directory {Directory} (directory replaced or redirected?)",
                        filePath, WatchedDirectory?.FullPath);
                    return;
                }

                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                    _logger.LogInformation("Status file deleted: {File}", filePath);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged only, so the caller is not told whether the delete happened.
                _logger.LogError(ex, "Error deleting status file: {File}", filePath);
            }
        }

        public void Dispose()
        {
            _statusWatcher?.Dispose();
        }
    }

    /// <summary>
    /// Event arguments for status file received events
    /// </summary>
    public class StatusFileEventArgs : EventArgs
    {
        /// <summary>
        /// Either the uuid from the payload or, when the payload has none, the file name; in both
        /// cases canonical.
        /// </summary>
        public string Uuid { get; set; } = string.Empty;
        public StatusUpdateRequest StatusUpdate { get; set; } = new();
        public string FilePath { get; set; } = string.Empty;
    }
}
