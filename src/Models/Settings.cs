using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace PrescriptionGatewayService.Models;

/// <summary>
/// The per-instance settings (settings.json): API token, database access and the six exchange directories.
/// An empty <see cref="ConnectionString"/> means file mode.
/// </summary>
[JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
public class Settings
{
    /// <summary>
    /// With the snake-case naming strategy the JSON keys are api_token, connection_string,
    /// medication_query_file and so on.
    /// </summary>
    public string ApiToken { get; set; } = string.Empty;
    public string ConnectionString { get; set; } = string.Empty;
    /// <summary>
    /// CreateDefaults keeps these two names along with an empty token and an empty connection
    /// string. A new instance therefore starts in file mode and, having no token, without the API.
    /// </summary>
    public string MedicationQueryFile { get; set; } = "medications.sql";
    public string PermissionCheckQueryFile { get; set; } = "permission_check.sql";
    public string MedicationRequestOutputDir { get; set; } = string.Empty;
    public string MedicationResponseInputDir { get; set; } = string.Empty;
    public string PrescriptionOutputDir { get; set; } = string.Empty;
    public string StatusInputDir { get; set; } = string.Empty;
    public string PermissionCheckRequestOutputDir { get; set; } = string.Empty;
    public string PermissionCheckResponseInputDir { get; set; } = string.Empty;

    /// <summary>
    /// The defaults for an instance: every exchange directory under <paramref name="dataDirectory"/>.
    /// </summary>
    public static Settings CreateDefaults(string dataDirectory) => new()
    {
        MedicationRequestOutputDir = Path.Combine(dataDirectory, ExchangeDirectoryNames.MedicationRequestsOut),
        MedicationResponseInputDir = Path.Combine(dataDirectory, ExchangeDirectoryNames.MedicationResponsesIn),
        PrescriptionOutputDir = Path.Combine(dataDirectory, ExchangeDirectoryNames.PrescriptionsOut),
        StatusInputDir = Path.Combine(dataDirectory, ExchangeDirectoryNames.StatusIn),
        PermissionCheckRequestOutputDir = Path.Combine(dataDirectory, ExchangeDirectoryNames.PermissionCheckRequestsOut),
        PermissionCheckResponseInputDir = Path.Combine(dataDirectory, ExchangeDirectoryNames.PermissionCheckResponsesIn)
    };
}
