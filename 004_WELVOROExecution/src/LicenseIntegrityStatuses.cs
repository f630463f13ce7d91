namespace WELVORO.Execution;

/// <summary>
/// Integrity status values of a native licence status reply.
/// </summary>
public static class LicenseIntegrityStatuses
{
    /// <summary>No integrity check has been reported yet.</summary>
    public const string Unknown = "unknown";
}
