namespace WELVORO.Core.Licensing;

/// <summary>Parts of the identities that key per-host, licence-bound caches.</summary>
public static class HostIdentity
{
    /// <summary>Joins the parts of a key, e.g. a schedule symbol and its ticker.</summary>
    public const string LicenseBoundaryIndicatorSeparator = "|";
}
