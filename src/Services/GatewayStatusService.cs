using Newtonsoft.Json;
using PrescriptionGatewayService.Configuration;
using PrescriptionGatewayService.Models;

namespace PrescriptionGatewayService.Services;

/// <summary>
/// Writes gateway_status.json into the data directory: when the API was last polled, the last
/// error, and the file counts of the three watched exchange directories.
/// </summary>
public class GatewayStatusService
{
    private readonly ILogger<GatewayStatusService> _logger;
    private readonly string _statusFilePath;
    private DateTime? _lastApiPollUtc;
    private string? _lastError;
    private DateTime? _lastErrorUtc;

    public GatewayStatusService(ILogger<GatewayStatusService> logger, string dataDirectory)
    {
        _logger = logger;
        _statusFilePath = Path.Combine(dataDirectory, GatewayInstance.StatusFileName);
    }

    /// <summary>Notes a successful API poll.</summary>
    public void RecordApiPoll() => _lastApiPollUtc = DateTime.UtcNow;

    /// <summary>Notes the latest error.</summary>
    public void RecordError(string error)
    {
        _lastError = error;
        _lastErrorUtc = DateTime.UtcNow;
    }

    /// <summary>Writes the status file atomically (temporary file, then moved into place).</summary>
    public void Write(ExchangeDirectoryFileCounts? statusFiles, ExchangeDirectoryFileCounts? medicationResponses,
        ExchangeDirectoryFileCounts? permissionCheckResponses)
    {
        try
        {
            var status = new Dictionary<string, object?>
            {
                ["updated_at"] = DateTime.UtcNow,
                ["last_api_poll"] = _lastApiPollUtc,
                ["last_error"] = _lastError,
                ["last_error_at"] = _lastErrorUtc,
                ["directories"] = new Dictionary<string, ExchangeDirectoryFileCounts?>
                {
                    [ExchangeDirectoryNames.StatusIn] = statusFiles,
                    [ExchangeDirectoryNames.MedicationResponsesIn] = medicationResponses,
                    [ExchangeDirectoryNames.PermissionCheckResponsesIn] = permissionCheckResponses
                }
            };
            var tmpPath = _statusFilePath + ".tmp";
            File.WriteAllText(tmpPath, JsonConvert.SerializeObject(status, Formatting.Indented));
            File.Move(tmpPath, _statusFilePath, overwrite: true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not write the status file {File}", _statusFilePath);
        }
    }
}
