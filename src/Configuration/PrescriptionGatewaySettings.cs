using System;
using PrescriptionGatewayService.Models;

namespace PrescriptionGatewayService.Configuration;

/// <summary>
/// Prescription gateway configuration.
/// </summary>
public class PrescriptionGatewaySettings
{
    /// <summary>
    /// Base URL for the prescription API (e.g. "https://obmetro.io/api/v1").
    /// </summary>
    public string ApiBaseUrl { get; set; } = "https://obmetro.io/api/v1";

    /// <summary>
    /// Service version reported in GDT response files.
    /// </summary>
    public string ServiceVersion { get; set; } = "1.0.0";

    /// <summary>
    /// Path for the user-editable settings file.
    /// </summary>
    public string SettingsFilePath { get; set; } =
        System.IO.Path.Combine(GetDefaultDataDirectory(), GatewayInstance.SettingsFileName);

    /// <summary>
    /// Log level for the Windows service's own log (separate from remote logging).
    /// Valid values: Verbose, Debug, Information, Warning, Error, Fatal.
    /// </summary>
    public string LogLevel { get; set; } = "Information";

    /// <summary>
    /// Minimum log level that is sent to remote log endpoints (Pusher, API).
    /// Valid values: Verbose, Debug, Information, Warning, Error, Fatal.
    /// </summary>
    public string RemoteLogLevel { get; set; } = "Warning";

    /// <summary>
    /// Version tag written to outgoing gateway files for each envelope type.
    /// Increment the relevant field whenever the file format changes.
    /// </summary>
    public FileVersionSettings FileVersions { get; set; } = new();

    /// <summary>
    /// Builds the same folder as GatewayInstance.RootDirectory, so the default SettingsFilePath
    /// equals the default instance's settings.json, e.g.
    /// C:\ProgramData\PrescriptionGateway\settings.json. GatewayInstance.ResolveSettingsFilePath
    /// honours a changed value only for the default instance.
    /// </summary>
    private static string GetDefaultDataDirectory()
    {
        return System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "PrescriptionGateway");
    }
}

/// <summary>
/// Per-file-type version tags written to outgoing gateway files.
/// Increment a value when the corresponding file format changes incompatibly.
/// </summary>
public class FileVersionSettings
{
    /// <summary>
    /// The values are strings, so a version is not limited to a number.
    /// </summary>
    public string MedicationRequest { get; set; } = FileEnvelopeTypes.CurrentVersion;
    public string MedicationResponse { get; set; } = FileEnvelopeTypes.CurrentVersion;
    public string Prescription { get; set; } = FileEnvelopeTypes.CurrentVersion;
    public string PrescriptionStatus { get; set; } = FileEnvelopeTypes.CurrentVersion;
    public string PermissionCheckRequest { get; set; } = FileEnvelopeTypes.CurrentVersion;
    public string PermissionCheckResponse { get; set; } = FileEnvelopeTypes.CurrentVersion;
}
