using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace PrescriptionGatewayService.Models;

/// <summary>
/// A request from the API for a patient's medication list.
/// </summary>
[JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
public class MedicationRequest
{
    public string Uuid { get; set; } = string.Empty;
    public string PatientIdentifier { get; set; } = string.Empty;
    public bool SendPermanentMedication { get; set; }
    public int SendLastXMonthMedication { get; set; }
    public bool RequestBirthYear { get; set; }
}

/// <summary>
/// A medication request as written to the EDV in a <c>MedicationRequest</c> envelope.
/// </summary>
[JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
public class MedicationRequestFile : MedicationRequest
{
    public DateTime RequestedAt { get; set; }
}

/// <summary>
/// The answer to a medication request, read from a <c>MedicationResponse</c> envelope and sent to the API.
/// </summary>
[JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
public class MedicationResponseFile
{
    public string Uuid { get; set; } = string.Empty;
    public List<MedicationResult> Medications { get; set; } = new();
}

/// <summary>
/// One medication of a patient's medication list.
/// </summary>
[JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
public class MedicationResult
{
    public string MedicationName { get; set; } = string.Empty;
    public string PharmaNr { get; set; } = string.Empty;
    public bool IsCompound { get; set; }
    public bool IsPermanentMedication { get; set; }
    public int? PatientBirthYear { get; set; }
    public DateTime? LastIssuedAt { get; set; }
    public DateTime? ShouldLastUntil { get; set; }
    public string? Signature { get; set; }
    public string? AlternativeSignature { get; set; }
}
