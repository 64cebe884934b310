/*
 * Runs the gateway's background work. At start it loads the instance settings once, gives the API
 * client its token, creates the three output directories, and subscribes to the three file
 * services' events before starting their watchers. While an API token is set, each round fetches
 * pending work and hands each item on. Depending on the connection string, items go to output
 * files or are answered from the practice database, and queued remote log events are sent
 * afterwards. Every five minutes it re-sweeps the watched directories and prunes the working
 * subdirectories, and each round ends with a status file write. Files arriving in watched
 * directories reach the event handlers, which upload them synchronously and then delete or archive
 * them.
 */
using System.Globalization;
using Microsoft.Extensions.Hosting;
using PrescriptionGatewayService.Configuration;
using PrescriptionGatewayService.Models;

namespace PrescriptionGatewayService.Services;

/// <summary>
/// The service's work loop: loads the instance settings, watches the three inbound exchange
/// directories and forwards what arrives to the API, polls the API and hands each item to the EDV
/// (files, or the practice database when a connection string is set), sends the remote log events,
/// sweeps the watched directories and writes the status file.
/// </summary>
public class PrescriptionGatewayBackgroundService : BackgroundService
{
    /// <summary>
    /// Rounds are this far apart plus however long polling, log sending and sweeping take, since
    /// the delay starts only after they finish.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan SweepInterval = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Age limit passed to the status and medication sweeps; the permission-check sweep takes none.
    /// </summary>
    private static readonly TimeSpan InboundFileMaxAge = TimeSpan.FromDays(7);
    private static readonly TimeSpan WorkingFileRetention = TimeSpan.FromDays(30);

    private readonly ILogger<PrescriptionGatewayBackgroundService> _logger;
    private readonly GatewayInstance _instance;
    private readonly SettingsManager _settingsManager;
    private readonly ApiClient _apiClient;
    private readonly DatabaseService _databaseService;
    private readonly PrescriptionFileService _prescriptionFiles;
    private readonly MedicationFileService _medicationFiles;
    private readonly PermissionCheckFileService _permissionCheckFiles;
    private readonly GatewayStatusService _statusService;
    private readonly RemoteLogSink _remoteLogSink;
    /// <summary>
    /// Starts as an empty Settings so DatabaseMode and ApiEnabled can be read before ExecuteAsync
    /// loads the real ones. In this class it is assigned only once at start, so a changed settings
    /// file takes effect only after a restart.
    /// </summary>
    private Settings _settings = new();

    public PrescriptionGatewayBackgroundService(
        ILogger<PrescriptionGatewayBackgroundService> logger,
        GatewayInstance instance,
        SettingsManager settingsManager,
        ApiClient apiClient,
        DatabaseService databaseService,
        PrescriptionFileService prescriptionFiles,
        MedicationFileService medicationFiles,
        PermissionCheckFileService permissionCheckFiles,
        GatewayStatusService statusService,
        RemoteLogSink remoteLogSink)
    {
        _logger = logger;
        _instance = instance;
        _settingsManager = settingsManager;
        _apiClient = apiClient;
        _databaseService = databaseService;
        _prescriptionFiles = prescriptionFiles;
        _medicationFiles = medicationFiles;
        _permissionCheckFiles = permissionCheckFiles;
        _statusService = statusService;
        _remoteLogSink = remoteLogSink;
    }

    /// <summary>
    /// A blank or whitespace-only connection string means file mode; any other value selects
    /// database mode for both medication requests and permission checks.
    /// </summary>
    private bool DatabaseMode => !string.IsNullOrWhiteSpace(_settings.ConnectionString);

    private bool ApiEnabled => !string.IsNullOrWhiteSpace(_settings.ApiToken);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Must come first: the token, the directory paths and both mode properties below all read
        // these settings.
        _settings = _settingsManager.Load();
        _apiClient.ApiToken = _settings.ApiToken;
        // On other platforms the data directory's permissions are left as they are.
        if (OperatingSystem.IsWindows())
        {
            DataDirectorySecurity.Apply(_instance.DataDirectory, _settings, _logger);
        }

        // Created before the first poll writes into them; an existing directory is left as it is.
        Directory.CreateDirectory(_settings.PrescriptionOutputDir);
        Directory.CreateDirectory(_settings.MedicationRequestOutputDir);
        Directory.CreateDirectory(_settings.PermissionCheckRequestOutputDir);
        _logger.LogInformation("Instance {Instance} runs in {Mode} mode", _instance.InstanceName,
            DatabaseMode ? "database" : "file");
        if (!ApiEnabled)
        {
            _logger.LogWarning("No API token is set in the instance settings; the gateway fetches nothing from the API and sends nothing to it");
        }

        // Handlers are attached before StartWatching, so a file seen as soon as watching begins
        // already has a subscriber.
        _prescriptionFiles.StatusFileReceived += OnStatusFileReceived;
        _medicationFiles.MedicationResponseReceived += OnMedicationResponseReceived;
        _permissionCheckFiles.PermissionCheckResponseReceived += OnPermissionCheckResponseReceived;
        _prescriptionFiles.StartWatching(_settings.StatusInputDir);
        _medicationFiles.StartWatching(_settings.MedicationResponseInputDir);
        _permissionCheckFiles.StartWatching(_settings.PermissionCheckResponseInputDir);

        // The first sweep runs one interval after start, not at start.
        var nextSweep = DateTime.UtcNow + SweepInterval;
        while (!stoppingToken.IsCancellationRequested)
        {
            if (ApiEnabled)
            {
                await PollApiAsync(stoppingToken);
                await SendRemoteLogsAsync(stoppingToken);
            }

            // nextSweep is set from the moment the sweep finished, so a slow sweep pushes later
            // sweeps back instead of being caught up.
            if (DateTime.UtcNow >= nextSweep)
            {
                SweepAndClean();
                nextSweep = DateTime.UtcNow + SweepInterval;
            }

            // Runs every round, even with the API disabled, so the status file always shows how
            // many files wait in the watched directories.
            _statusService.Write(_prescriptionFiles.CountStatusFiles(), _medicationFiles.CountResponseFiles(),
                _permissionCheckFiles.CountResponseFiles());
            await Task.Delay(PollInterval, stoppingToken);
        }
    }

    /// <summary>
    /// Fetches the pending work and hands each item on. The API hands an item out once, so one
    /// that fails is logged as an error.
    /// </summary>
    private async Task PollApiAsync(CancellationToken stoppingToken)
    {
        PendingWork work;
        try
        {
            work = await _apiClient.GetPendingWorkAsync(stoppingToken);
            _statusService.RecordApiPoll();
        }
        catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
        {
            _logger.LogWarning("Polling the API failed: {Error}", ex.Message);
            _statusService.RecordError(ex.Message);
            return;
        }

        // Items are handled one at a time in order, each inside HandleItemAsync, so one failure
        // does not stop the rest of the batch.
        foreach (var prescription in work.Prescriptions)
        {
            // Prescriptions always go to files, whatever the mode.
            await HandleItemAsync("prescription", prescription.Uuid, () =>
            {
                _prescriptionFiles.WritePrescription(prescription, _settings.PrescriptionOutputDir);
                return Task.CompletedTask;
            });
        }

        foreach (var request in work.MedicationRequests)
        {
            await HandleItemAsync("medication request", request.Uuid, async () =>
            {
                // The mode is read per item inside the lambda, so it follows the current
                // _settings.
                if (DatabaseMode)
                {
                    await AnswerMedicationRequestFromDatabaseAsync(request);
                }
                else
                {
                    _medicationFiles.WriteMedicationRequest(request, _settings.MedicationRequestOutputDir);
                }
            });
        }

        foreach (var check in work.PermissionChecks)
        {
            await HandleItemAsync("permission check", check.CheckId, async () =>
            {
                if (DatabaseMode)
                {
                    await AnswerPermissionCheckFromDatabaseAsync(check, stoppingToken);
                }
                else
                {
                    _permissionCheckFiles.WritePermissionCheckRequest(check, _settings.PermissionCheckRequestOutputDir);
                }
            });
        }
    }

    /// <summary>
    /// Awaits the handler and absorbs any exception, recording it as for example "medication
    /// request &lt;uuid&gt;: &lt;message&gt;". Nothing here asks the API for the item again.
    /// </summary>
    private async Task HandleItemAsync(string kind, string id, Func<Task> handle)
    {
        try
        {
            await handle();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not hand on {Kind} {Id} from the API", kind, id);
            _statusService.RecordError($"{kind} {id}: {ex.Message}");
        }
    }

    private async Task AnswerMedicationRequestFromDatabaseAsync(MedicationRequest request)
    {
        // The identifier is parsed with the invariant culture, so "0042" gives 42. A non-numeric
        // or out-of-range value throws, which HandleItemAsync records.
        var medications = await _databaseService.GetMedicationsAsync(_settings.ConnectionString,
            _settings.MedicationQueryFile, int.Parse(request.PatientIdentifier, CultureInfo.InvariantCulture),
            request.SendPermanentMedication, request.SendLastXMonthMedication);
        // Without a requested birth year, the year is cleared on every medication before the
        // response file is written.
        if (!request.RequestBirthYear)
        {
            medications.ForEach(m => m.PatientBirthYear = null);
        }

        // The watcher on the response directory uploads it like a response from the EDV.
        _medicationFiles.WriteMedicationResponse(
            new MedicationResponseFile { Uuid = request.Uuid, Medications = medications },
            _settings.MedicationResponseInputDir);
    }

    private async Task AnswerPermissionCheckFromDatabaseAsync(PermissionCheckRequestFile check, CancellationToken stoppingToken)
    {
        // Unlike medication answers, the birthdate goes straight to the API here instead of
        // through a response directory, and the send honours stoppingToken.
        var birthdate = await _databaseService.GetPatientBirthdateAsync(_settings.ConnectionString,
            _settings.PermissionCheckQueryFile, int.Parse(check.PatientIdentifier, CultureInfo.InvariantCulture));
        await _apiClient.SendPermissionCheckResponseAsync(
            new PermissionCheckResponseFile { CheckId = check.CheckId, Birthdate = birthdate }, stoppingToken);
    }

    private async Task SendRemoteLogsAsync(CancellationToken stoppingToken)
    {
        // Sent after the poll in the same round, so events logged while polling go out in this
        // round. On a failed send, nothing here gives the drained entries back to the sink.
        var entries = _remoteLogSink.Drain();
        if (entries.Count == 0)
        {
            return;
        }

        try
        {
            await _apiClient.SendLogsAsync(entries, stoppingToken);
        }
        catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
        {
            // Debug only: a warning here would itself become a remote event.
            _logger.LogDebug("Could not send {Count} log event(s) to the API: {Error}", entries.Count, ex.Message);
        }
    }

    /// <summary>
    /// Hands files left in the watched directories to their handlers again, moves out the expired
    /// ones and cleans the working subdirectories.
    /// </summary>
    internal void SweepAndClean()
    {
        _prescriptionFiles.SweepStatusFiles(InboundFileMaxAge);
        _medicationFiles.SweepResponseFiles(InboundFileMaxAge);
        // The permission-check sweep gets no age limit, unlike the two sweeps above.
        _permissionCheckFiles.SweepResponseFiles();
        // Working subdirectories are pruned with the 30-day retention, separately from the 7-day
        // limit on inbound files.
        _prescriptionFiles.CleanupWorkingSubdirectories(WorkingFileRetention);
        _medicationFiles.CleanupWorkingSubdirectories(WorkingFileRetention);
        _permissionCheckFiles.CleanupWorkingSubdirectories(WorkingFileRetention);
    }

    // The handlers run on the watcher's thread. A failed send throws back into the file service,
    // which logs it and leaves the file for the sweep to hand on again.
    private void OnStatusFileReceived(object? sender, StatusFileEventArgs e)
    {
        // Blocks the watcher thread until the upload ends, and GetResult rethrows the original
        // exception rather than an AggregateException. The file is deleted only after a successful
        // send, so a failed upload leaves it for the next sweep.
        _apiClient.SendStatusAsync(e.Uuid, e.StatusUpdate).GetAwaiter().GetResult();
        _prescriptionFiles.DeleteStatusFile(e.FilePath);
    }

    private void OnMedicationResponseReceived(object? sender, MedicationResponseEventArgs e)
    {
        _apiClient.SendMedicationResponseAsync(e.ResponseFile).GetAwaiter().GetResult();
        // Medication responses are archived rather than deleted after upload.
        _medicationFiles.ArchiveResponseFile(e.FilePath);
    }

    private void OnPermissionCheckResponseReceived(object? sender, PermissionCheckResponseEventArgs e)
    {
        // Sent without a cancellation token, unlike the database-mode send in
        // AnswerPermissionCheckFromDatabaseAsync.
        _apiClient.SendPermissionCheckResponseAsync(e.ResponseFile).GetAwaiter().GetResult();
        _permissionCheckFiles.DeleteResponseFile(e.FilePath);
    }
}
