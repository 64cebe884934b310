namespace PrescriptionGatewayService.Models;

/// <summary>
/// String constants for the <c>Type</c> field of every file-based envelope,
/// plus the envelope schema version.
///
/// <para>
/// These values are written verbatim into the file envelopes and parsed verbatim by the converters;
/// they are part of the same external file contract as <see cref="ExchangeDirectoryNames"/>.
/// Do not change a value without updating every integration consumer.
/// </para>
///
/// <para>
/// The per-file version written to each envelope lives in <c>FileVersionSettings</c>
/// (editable at runtime); <see cref="CurrentVersion"/> is the default of that setting.
/// </para>
/// </summary>
public static class FileEnvelopeTypes
{
    /// <summary>
    /// <c>Type</c> for a <c>MedicationRequest</c> envelope.
    /// </summary>
    public const string MedicationRequest = "MedicationRequest";

    /// <summary>
    /// <c>Type</c> for a <c>MedicationResponse</c> envelope.
    /// </summary>
    public const string MedicationResponse = "MedicationResponse";

    /// <summary>
    /// <c>Type</c> for a <c>Prescription</c> envelope.
    /// </summary>
    public const string Prescription = "Prescription";

    /// <summary>
    /// <c>Type</c> for a <c>PrescriptionStatus</c> envelope.
    /// </summary>
    public const string PrescriptionStatus = "PrescriptionStatus";

    /// <summary>
    /// <c>Type</c> for a <c>PermissionCheckRequest</c> envelope.
    /// </summary>
    public const string PermissionCheckRequest = "PermissionCheckRequest";

    /// <summary>
    /// <c>Type</c> for a <c>PermissionCheckResponse</c> envelope.
    /// </summary>
    public const string PermissionCheckResponse = "PermissionCheckResponse";

    /// <summary>
    /// Default per-envelope-type <c>Version</c> written to outgoing envelopes.
    /// </summary>
    public const string CurrentVersion = "1";
}
