using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace PrescriptionGatewayService.Models;

/// <summary>
/// A permission check from the API, written to the EDV in a <c>PermissionCheckRequest</c> envelope.
/// </summary>
[JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
public class PermissionCheckRequestFile
{
    public string CheckId { get; set; } = string.Empty;
    public string PatientIdentifier { get; set; } = string.Empty;
}

/// <summary>
/// The answer to a permission check: the patient's birthdate as yyyy-MM-dd, or null for an unknown patient.
/// </summary>
[JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
public class PermissionCheckResponseFile
{
    public string CheckId { get; set; } = string.Empty;
    public string? Birthdate { get; set; }
}
