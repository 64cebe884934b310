namespace PrescriptionGatewayService.Configuration;

/// <summary>
/// Root configuration object for user-editable settings.
/// Persisted as JSON at the configured settings file path.
/// </summary>
public class AppSettings
{
    /// <summary>
    /// Prescription gateway configuration.
    /// </summary>
    public PrescriptionGatewaySettings PrescriptionGateway { get; set; } = new();
}
