/*
 * Writes medication request and response files into exchange directories and watches a response
 * directory for incoming medication responses. Outbound writes validate the UUID, wrap the payload
 * in a typed, versioned envelope, write it into a temporary working subdirectory and then move it
 * to the final name. StartWatching must be called first: it creates the DirectoryWatcher that the
 * inbound handler, Quarantine, Sweep, cleanup, counting and the directory checks in Delete and
 * Archive all go through. Until then those members do nothing or return null. A readable response
 * raises MedicationResponseReceived, and the subscriber later removes the file with
 * DeleteResponseFile or ArchiveResponseFile.
 */
using Newtonsoft.Json;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;
using PrescriptionGatewayService.Configuration;
using PrescriptionGatewayService.Models;

namespace PrescriptionGatewayService.Services
{
    /// <summary>
    /// Event arguments for medication responses
    /// </summary>
    public class MedicationResponseEventArgs : EventArgs
    {
        /// <summary>
        /// Copied from the response's own Uuid after it has passed the canonical UUID check.
        /// </summary>
        public string Uuid { get; set; } = string.Empty;
        public MedicationResponseFile ResponseFile { get; set; } = new();
        /// <summary>
        /// Full path of the response file, to be passed back to DeleteResponseFile or
        /// ArchiveResponseFile once the response has been handled.
        /// </summary>
        public string FilePath { get; set; } = string.Empty;
    }

    /// <summary>
    /// Service for writing medication request files and watching response files
    /// </summary>
    public class MedicationFileService : IDisposable
    {
        private readonly ILogger<MedicationFileService> _logger;
        private readonly PrescriptionGatewaySettings _appSettings;
        /// <summary>
        /// Null until StartWatching runs, and replaced on each later call.
        /// </summary>
        private DirectoryWatcher? _responseWatcher;

        /// <summary>
        /// Null while no watcher exists, so the directory checks below then fail and refuse to
        /// touch any file.
        /// </summary>
        private ExchangeDirectoryIdentity? WatchedDirectory => _responseWatcher?.Identity;

        /// <summary>
        /// Raised when a complete medication response is found in the watched directory.
        /// </summary>
        public event EventHandler<MedicationResponseEventArgs>? MedicationResponseReceived;

        /// <summary>
        /// The settings are read once here, so this instance always stamps and checks file versions
        /// from this snapshot.
        /// </summary>
        public MedicationFileService(
            ILogger<MedicationFileService> logger,
            IOptions<PrescriptionGatewaySettings> appSettings)
        {
            _logger = logger;
            _appSettings = appSettings.Value;
        }

        /// <summary>
        /// Writes a medication request file to the output directory.
        /// </summary>
        public void WriteMedicationRequest(MedicationRequest request, string outputDir)
        {
            // The UUID becomes the file name, so an invalid value is rejected before anything is
            // written.
            if (!ExchangeFileGuard.IsCanonicalUuid(request.Uuid))
            {
                throw new InvalidOperationException($"Medication request uuid is not a valid UUID: '{request.Uuid}'");
            }

            // Write to the hidden .tmp directory and move into place so no partial file is ever seen
            var tmpDirectory = ExchangeFileGuard.EnsureWorkingSubdirectory(outputDir, DirectoryWatcher.TmpSubdirectory);
            // RequestedAt is stamped with the UTC time of writing rather than taken from the
            // incoming request.
            var requestFile = new MedicationRequestFile
            {
                Uuid = request.Uuid,
                PatientIdentifier = request.PatientIdentifier,
                SendPermanentMedication = request.SendPermanentMedication,
                SendLastXMonthMedication = request.SendLastXMonthMedication,
                RequestBirthYear = request.RequestBirthYear,
                RequestedAt = DateTime.UtcNow
            };

            var envelope = new FileEnvelope<MedicationRequestFile>
            {
                Type = FileEnvelopeTypes.MedicationRequest,
                Version = _appSettings.FileVersions.MedicationRequest,
                Data = requestFile
            };

            // One file per UUID: writing the same UUID again replaces the earlier file because the
            // move overwrites.
            var fileName = $"{request.Uuid}.json";
            var tmpPath = Path.Combine(tmpDirectory, fileName);
            var finalPath = Path.Combine(outputDir, fileName);

            var jsonContent = JsonConvert.SerializeObject(envelope, Formatting.Indented);
            File.WriteAllText(tmpPath, jsonContent);
            File.Move(tmpPath, finalPath, overwrite: true);

            _logger.LogDebug("Medication request {Uuid} written to {Path} (patient: {PatientIdentifier})",
                request.Uuid, finalPath, request.PatientIdentifier);
        }

        /// <summary>
        /// Writes a medication response file.
        /// Atomic: written to <c>.tmp</c> first, then moved into place.
        /// </summary>
        public void WriteMedicationResponse(MedicationResponseFile responseFile, string responseInputDir)
        {
            // Same validation as for requests, because the UUID is again used as the file name.
            if (!ExchangeFileGuard.IsCanonicalUuid(responseFile.Uuid))
            {
                throw new InvalidOperationException($"Medication request uuid is not a valid UUID: '{responseFile.Uuid}'");
            }

            var tmpDirectory = ExchangeFileGuard.EnsureWorkingSubdirectory(responseInputDir, DirectoryWatcher.TmpSubdirectory);
            var envelope = new FileEnvelope<MedicationResponseFile>
            {
                Type = FileEnvelopeTypes.MedicationResponse,
                Version = _appSettings.FileVersions.MedicationResponse,
                Data = responseFile
            };

            // The response is named after its request's UUID, so a second response for the same
            // request replaces the first.
            var fileName = $"{responseFile.Uuid}.json";
            var tmpPath = Path.Combine(tmpDirectory, fileName);
            var finalPath = Path.Combine(responseInputDir, fileName);

            var jsonContent = JsonConvert.SerializeObject(envelope, Formatting.Indented);
            File.WriteAllText(tmpPath, jsonContent);
            File.Move(tmpPath, finalPath, overwrite: true);

            _logger.LogInformation("Medication response file written for request {Uuid} ({Count} medication(s))",
                responseFile.Uuid, responseFile.Medications.Count);
        }

        /// <summary>
        /// Starts watching the medication response directory for new files.
        /// </summary>
        /// <param name="responseInputDir">The directory to watch for response files</param>
        public void StartWatching(string responseInputDir)
        {
            // Disposing the previous watcher first means repeated calls leave only one watcher
            // active, and all later directory checks run against the new directory.
            _responseWatcher?.Dispose();
            _responseWatcher = new DirectoryWatcher(_logger, responseInputDir, "*.json", "medication response", OnResponseFileCreated);
            _responseWatcher.Start();
        }

        /// <summary>
        /// Returns false both when the path is no longer in the watched directory and when no
        /// watcher exists. In the second case the warning logs a null directory.
        /// </summary>
        private bool IsStillInWatchedDirectory(string filePath)
        {
            if (WatchedDirectory?.StillContains(filePath) == true) return true;

            _logger.LogWarning("Not touching medication response file {File}: it is no longer inside the watched directory {Directory} (directory replaced or redirected?)", filePath, WatchedDirectory?.FullPath);
            return false;
        }

        /// <summary>
        /// Deletes a response file after it has been processed.
        /// </summary>
        public void DeleteResponseFile(string filePath)
        {
            try
            {
                // Checked before any file operation, so a path that has left the watched directory
                // is never deleted.
                if (!IsStillInWatchedDirectory(filePath)) return;

                // A file that is already gone is ignored without a log line.
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                    _logger.LogInformation("Medication response file deleted: {File}", filePath);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so a failed delete never interrupts the
                // caller.
                _logger.LogError(ex, "Error deleting medication response file: {File}", filePath);
            }
        }

        /// <summary>
        /// Moves a response file to the <c>.sent</c> archive directory instead of deleting it.
        /// </summary>
        public void ArchiveResponseFile(string filePath)
        {
            try
            {
                if (!IsStillInWatchedDirectory(filePath)) return;

                if (File.Exists(filePath))
                {
                    // The archive goes to the sent subdirectory of the file's own directory.
                    // GetDirectoryName returns null only for a root path, which is then replaced
                    // by an empty string.
                    var directory = Path.GetDirectoryName(filePath) ?? string.Empty;
                    var processedDir = ExchangeFileGuard.EnsureWorkingSubdirectory(directory, DirectoryWatcher.SentSubdirectory);
                    var fileName = Path.GetFileName(filePath);
                    var archivePath = Path.Combine(processedDir, fileName);
                    // An archived file with the same name is replaced.
                    File.Move(filePath, archivePath, overwrite: true);
                    _logger.LogInformation("Medication response file archived to: {File}", archivePath);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error archiving medication response file: {File}", filePath);
            }
        }

        /// <summary>
        /// Callback handed to the watcher for each matching JSON file.
        /// </summary>
        private void OnResponseFileCreated(string fullPath)
        {
            // Done covers every handled case: event raised, file quarantined, file already gone,
            // or an exception logged.
            var outcome = DirectoryWatcher.ProcessWithRetry(_logger, "Medication response", fullPath, ProcessResponseFile);
            if (outcome == InboundReadOutcome.Done) return;

            // Malformed JSON is quarantined only once DirectoryWatcher.IsSettled confirms the
            // file. NotReady, and malformed files that are not yet settled, stay in place for the
            // next sweep.
            if (outcome == InboundReadOutcome.Malformed && DirectoryWatcher.IsSettled(fullPath))
            {
                QuarantineResponseFile(fullPath, "not a valid JSON file");
                return;
            }

            _logger.LogWarning("Could not read medication response file, will retry on the next sweep: {File}", fullPath);
        }

        private InboundReadOutcome ProcessResponseFile(string filePath)
        {
            try
            {
                // A file that vanished between detection and reading counts as handled rather than
                // as an error.
                if (!File.Exists(filePath)) return InboundReadOutcome.Done;

                FileEnvelope<MedicationResponseFile>? envelope;
                try
                {
                    envelope = JsonConvert.DeserializeObject<FileEnvelope<MedicationResponseFile>>(File.ReadAllText(filePath));
                }
                catch (IOException)
                {
                    // An I/O error, for example a locked file, is reported as NotReady so the read
                    // can be tried again.
                    return InboundReadOutcome.NotReady;
                }
                catch (JsonException)
                {
                    // Newtonsoft's reader exceptions derive from JsonException, so broken syntax
                    // ends up here.
                    return InboundReadOutcome.Malformed;
                }

                // DeserializeObject returns null for empty content or a literal null, and retrying
                // would not change that.
                if (envelope == null)
                {
                    QuarantineResponseFile(filePath, "empty file or no envelope");
                    return InboundReadOutcome.Done;
                }

                // The type is compared case-insensitively. A wrong type is quarantined at once
                // instead of being retried.
                if (!string.Equals(envelope.Type, FileEnvelopeTypes.MedicationResponse, StringComparison.OrdinalIgnoreCase))
                {
                    QuarantineResponseFile(filePath, $"unexpected type '{envelope.Type}' (expected '{FileEnvelopeTypes.MedicationResponse}')");
                    return InboundReadOutcome.Done;
                }

                var supportedVersion = _appSettings.FileVersions.MedicationResponse;
                // A version mismatch only logs a warning, and the file is still processed.
                if (!string.Equals(envelope.Version, supportedVersion, StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogWarning("Version mismatch in medication response file: got '{Actual}', expected '{Expected}'. File: {File}",
                        envelope.Version, supportedVersion, filePath);
                }

                var medicationResponse = envelope.Data;
                // Quarantined if Data is missing or its UUID is not canonical.
                if (medicationResponse == null || !ExchangeFileGuard.IsCanonicalUuid(medicationResponse.Uuid))
                {
                    QuarantineResponseFile(filePath, "invalid or missing UUID");
                    return InboundReadOutcome.Done;
                }

                _logger.LogInformation("Medication response file received: {Uuid} (v{Version}, {Count} medication(s))",
                    medicationResponse.Uuid, envelope.Version, medicationResponse.Medications.Count);

                // Handlers run synchronously on this call. With no subscriber the file stays in
                // place until a sweep moves it out.
                MedicationResponseReceived?.Invoke(this, new MedicationResponseEventArgs
                {
                    Uuid = medicationResponse.Uuid,
                    ResponseFile = medicationResponse,
                    FilePath = filePath
                });

                return InboundReadOutcome.Done;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error processing medication response file: {File}", filePath);
                // Any other failure, including one thrown by an event handler, is logged and
                // reported as Done, so this pass does not retry the file.
                return InboundReadOutcome.Done;
            }
        }

        /// <summary>
        /// Moves an unusable medication response file out of the watched directory.
        /// </summary>
        public void QuarantineResponseFile(string filePath, string reason)
        {
            // Does nothing before StartWatching.
            _responseWatcher?.Quarantine(filePath, reason);
        }

        /// <summary>
        /// Moves out medication response files that have been left untouched for longer
        /// than <paramref name="maxAge"/>.
        /// </summary>
        public void SweepResponseFiles(TimeSpan maxAge)
        {
            // The reason truncates the age to whole days: a maxAge of 36 hours reads "1 day(s)"
            // and 12 hours reads "0 day(s)".
            _responseWatcher?.Sweep(maxAge, path =>
                QuarantineResponseFile(path, $"not forwarded within {(int)maxAge.TotalDays} day(s)"));
        }

        /// <summary>
        /// Removes leftover files from the watched directory's working subdirectories
        /// once they have been stored longer than <paramref name="retention"/>.
        /// </summary>
        public void CleanupWorkingSubdirectories(TimeSpan retention)
        {
            _responseWatcher?.CleanupWorkingSubdirectories(retention);
        }

        /// <summary>
        /// Counts the files currently sitting in the medication response input directory.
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
