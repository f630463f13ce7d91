using WELVORO.Core.Web;
using Localization;

namespace WELVORO.Api.Endpoints;

public static partial class CTraderSignInEndpoints
{
    /// <summary>The page for a callback whose state no sign-in is waiting under.</summary>
    internal static BrowserReturnPage UnknownSignInPage() => new(
        BrowserReturnState.Invalid,
        Messages.CTraderSignInUnknownTitle(),
        Messages.CTraderSignInUnknownDetail())
    {
        Service = Service,
        ReturnLink = ReturnLink,
        NextStep = Messages.Dsp(),
        NextStepDetail = Messages.DsQ(),
    };
}
