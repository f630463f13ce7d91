namespace WELVORO.CTrader.Api;

/// <summary>
/// Accessing the requirement's members makes a null requirement throw during construction.
/// </summary>
public sealed class CTraderSignInRequiredException(CTraderSignInRequirement requirement, Exception? innerException) : CTraderApiException(SignInRequiredErrorCode, requirement.Reason, 0, innerException)
{
    public const string SignInRequiredErrorCode = "CTRADER_SIGN_IN_REQUIRED";

    public CTraderSignInRequirement Requirement { get; } = requirement;
}
