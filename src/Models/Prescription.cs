using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace PrescriptionGatewayService.Models;

/// <summary>
/// A prescription from the API, written to the EDV as a <c>Prescription</c> envelope.
/// </summary>
[JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
public class Prescription
{
    public string Uuid { get; set; } = string.Empty;
    public string PatientIdentifier { get; set; } = string.Empty;
    public List<PrescriptionMedication> Medications { get; set; } = new();
}

/// <summary>
/// One medication of a prescription; in a status update, the quantity the EDV dispensed.
/// </summary>
[JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
public class PrescriptionMedication
{
    public string PharmaNr { get; set; } = string.Empty;
    public string MedicationName { get; set; } = string.Empty;
    public int Quantity { get; set; }
}

/// <summary>
/// A prescription status the EDV reports in a <c>PrescriptionStatus</c> envelope; the uuid may
/// be left out when the file is named after it.
/// </summary>
[JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
public class StatusUpdateRequest
{
    public string? Uuid { get; set; }
    public string Status { get; set; } = string.Empty;
    public bool? IsNewPrescription { get; set; }
    public List<PrescriptionMedication>? Medications { get; set; }
}
