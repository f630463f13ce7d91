namespace WELVORO.CTrader.Api;

/// <summary>
/// Accessing error's members makes a null error throw during construction.
/// </summary>
public sealed class CTraderSignInRequiredException(CTraderRpcError error) : CTraderApiException(error.ErrorCode, error.Description, error.MaintenanceEndTimestamp)
{
    public const string SignInRequiredErrorCode = "CTRADER_SIGN_IN_REQUIRED";

    public CTraderSignInRequirement Requirement { get; } = new(
        error.ErrorCode,
        error.Description,
        error.MaintenanceEndTimestamp);
}
