namespace PrescriptionGatewayService.Models;

/// <summary>
/// Names of the six directories that make up the file envelope exchange contract between the
/// Windows gateway service and the converters.
///
/// <para>
/// These names are part of an external contract: the converters depend on the exact strings below.
/// Do <b>not</b> rename, move or re-case a value without updating every integration consumer.
/// </para>
/// </summary>
public static class ExchangeDirectoryNames
{
    /// <summary>
    /// Directory the gateway watches for requests a converter submits (e.g. ask for a medication catalogue).
    /// </summary>
    public const string MedicationRequestsOut = "medication-requests-out";

    /// <summary>
    /// Directory the gateway writes catalogue responses into.
    /// </summary>
    public const string MedicationResponsesIn = "medication-responses-in";

    /// <summary>
    /// Directory the gateway watches for a converted prescription file to upload to obmetro.io.
    /// </summary>
    public const string PrescriptionsOut = "prescriptions-out";

    /// <summary>
    /// Directory the gateway reports upload outcomes/failures into.
    /// </summary>
    public const string StatusIn = "status-in";

    /// <summary>
    /// Directory the gateway watches for submitted <c>PermissionCheckRequest</c> files — the
    /// permission-check path's outbound leg.
    /// </summary>
    public const string PermissionCheckRequestsOut = "permission-check-requests-out";

    /// <summary>
    /// Directory the gateway writes <c>PermissionCheckResponse</c> files into — the permission-check
    /// path's inbound leg.
    /// </summary>
    public const string PermissionCheckResponsesIn = "permission-check-responses-in";
}
