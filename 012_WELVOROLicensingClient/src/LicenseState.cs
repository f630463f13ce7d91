namespace WELVORO.Licensing.Client;

/// <summary>
/// The licence state that a diagnostics report names.
/// </summary>
public enum LicenseState
{
    Missing,
    Valid,
    TrialExpired,
    Invalid,
}
