namespace WELVORO.Licensing.Client;

/// <summary>
/// The licence state that diagnostics reports show, taken from one status query.
/// </summary>
public sealed class NativeLicenseDiagnostics
{
    public LicenseState State { get; init; }
    public string? MainStatus { get; init; }
    public string? SubStatus { get; init; }
    public string? LastVerifyError { get; init; }
    public DateTime? LastVerifyAt { get; init; }
}
