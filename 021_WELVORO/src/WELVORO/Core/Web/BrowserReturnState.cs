namespace WELVORO.Core.Web;

/// <summary>
/// Normalized browser-side return state from an external provider.
/// </summary>
public enum BrowserReturnState
{
    /// <summary>The provider returned a successful callback/return code.</summary>
    Success,

    /// <summary>The provider returned a failure/error code.</summary>
    Failure,

    /// <summary>The user cancelled the browser-side flow.</summary>
    Cancelled,

    /// <summary>The browser-side state has lapsed (e.g., session expired).</summary>
    Expired,

    /// <summary>The browser-side flow is still in progress (no return code yet).</summary>
    InProgress,

    /// <summary>The return code was received but could not be mapped to a known state.</summary>
    Invalid
}
