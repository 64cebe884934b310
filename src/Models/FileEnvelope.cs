using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace PrescriptionGatewayService.Models;

/// <summary>
/// The envelope around every exchange file: its <see cref="FileEnvelopeTypes"/> type, the
/// format version and the payload.
/// </summary>
[JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
public class FileEnvelope<T>
{
    public string Type { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public T? Data { get; set; }
}

/// <summary>
/// How many files wait in a watched exchange directory and how many were moved to its
/// <c>.failed</c> subdirectory.
/// </summary>
[JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
public class ExchangeDirectoryFileCounts
{
    public int Pending { get; set; }
    public int Failed { get; set; }
}

/// <summary>
/// The work the prescription API hands out on one poll; each item is handed out once.
/// </summary>
[JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
public class PendingWork
{
    public List<Prescription> Prescriptions { get; set; } = new();
    public List<MedicationRequest> MedicationRequests { get; set; } = new();
    public List<PermissionCheckRequestFile> PermissionChecks { get; set; } = new();
}
