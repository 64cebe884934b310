namespace PrescriptionGatewayService.Services;

/// <summary>
/// Outcome an inbound reader reports once it has tried to consume a directory's input files.
/// </summary>
public enum InboundReadOutcome
{
    /// <summary>The envelope was consumed successfully.</summary>
    Done,

    /// <summary>No file yet, or the file is not ready to be read — wait for the next poll.</summary>
    NotReady,

    /// <summary>A file was found but the envelope is malformed/unparseable.</summary>
    Malformed
}
