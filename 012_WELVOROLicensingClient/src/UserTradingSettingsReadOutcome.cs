using WELVORO.Core;
using WELVORO.Core.Events;

namespace WELVORO.Licensing.Client;

/// <summary>
/// States the hydration read can end in — deliberately three-valued, because the startup
/// path must tell "no account" (local settings are authoritative, do NOT push) apart from
/// "couldn't ask" (local settings must NOT overwrite the last-known cloud copy).
/// </summary>
public enum UserTradingSettingsReadOutcome
{
    NotSignedIn,
    Read,
    /// <summary>
    /// Keep distinct from NotSignedIn, because startup decides from this whether local settings may
    /// be pushed.
    /// </summary>
    Failed,
}
