namespace WELVORO.Execution;

/// <summary>
/// The desktop risk notice that the license service asks the user to accept.
/// </summary>
public static class DesktopRiskNotice
{
    /// <summary>
    /// The enforcement of a notice whose answer names none.
    /// </summary>
    public const string StandardEnforcement = "standard";
}
