/*
 * Maps the cTrader sign-in routes: one authenticated POST starts a sign-in, an anonymous GET takes
 * the browser redirect, and another authenticated POST finishes a sign-in from a pasted redirect
 * URL. Both finishing routes call CTraderSignInService.CompleteAsync, which throws
 * KeyNotFoundException when the state is not recognised. The GET route turns the returned progress
 * into an HTML page through CallbackPage, which uses DescribeTarget for the success text.
 * BrowserPageResult then writes that page, using the appUrl captured when the routes were mapped.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Core.Web;
using WELVORO.CTrader.Api;
using Localization;

namespace WELVORO.Api.Endpoints;

public static partial class CTraderSignInEndpoints
{
    /// <summary>
    /// Public so other code can build these URLs; the other two routes add suffixes to this path.
    /// </summary>
    public const string Prefix = "/api/live/ctrader/sign-in";
    /// <summary>
    /// This value and ReturnLink are copied into every page that CallbackPage builds.
    /// </summary>
    private const string Service = "cTrader connection";
    private const string ReturnLink = "You can close this tab.";

    /// <summary>
    /// appUrl is captured by the GET handler and passed to every rendered page, even when it is
    /// null.
    /// </summary>
    public static void MapCTraderSignInEndpoints(this WebApplication app, string? appUrl = null)
    {
        app.MapPost(Prefix, async (
                CTraderSignInStartRequest request,
                CTraderSignInService signIn,
                CancellationToken cancellationToken) =>
            Results.Ok(await signIn.StartAsync(request, cancellationToken)))
            .WithName(StrCEc.Dd)
            .RequireScope("analysis");

        // The browser follows this URL after the user chooses an environment and cTrader
        // redirects back with an authorization code. Return a small local HTML page on
        // success or failure rather than JSON, because this URL is rendered in a browser.
        app.MapGet(Prefix + StrCEc.De, async (
                string? state,
                string? code,
                string? environment,
                string? error,
                string? errorDescription,
                CTraderSignInService signIn,
                CancellationToken cancellationToken) =>
        {
            // Only KeyNotFoundException is turned into a page here; any other exception from
            // CompleteAsync propagates.
            try
            {
                // A missing state is passed on as an empty string instead of null.
                var progress = await signIn.CompleteAsync(state ?? string.Empty, code, environment, cancellationToken);
                return new BrowserPageResult(CallbackPage(progress), appUrl);
            }
            catch (KeyNotFoundException)
            {
                // An unknown state still gets an HTML page rather than a JSON 404, because a
                // browser displays this response.
                return new BrowserPageResult(UnknownSignInPage(), appUrl);
            }
        })
            .WithName(StrCEc.Df)
            .AllowAnonymous();

        // Unlike the GET callback, state here is non-nullable, and the code is taken from a
        // redirect URL the caller pasted in.
        app.MapPost(Prefix + StrCEc.Dg, async (
                CTraderSignInCompleteRequest request,
                CTraderSignInService signIn,
                string state,
                CancellationToken cancellationToken) =>
        {
            string code;
            try
            {
                // A null URL becomes an empty string, so it goes through the same parser and
                // exception handling.
                code = CTraderOAuth.ExtractAuthorizationCode(request.RedirectUrl ?? string.Empty);
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
            {
                // Returns 400 before the service is called, so a malformed URL never touches the
                // sign-in.
                return Results.BadRequest(new ErrorResponse { Error = Messages.FDa() });
            }

            try
            {
                // Passes null for the environment, because the pasted URL supplies only the code.
                return Results.Ok(await signIn.CompleteAsync(state, code, null, cancellationToken));
            }
            catch (KeyNotFoundException exception)
            {
                // The exception message becomes the 404 error text.
                return Results.NotFound(new ErrorResponse { Error = exception.Message });
            }
        })
            .WithName(StrCEc.Dh)
            .RequireScope("connections");
    }

    /// <summary>
    /// IsDemo is nullable; when it is null, environment is empty. Only the last arm of the switch
    /// uses environment. For the second kind with a blank label, the result is Dsl plus the account
    /// id, or Dsl alone when that id is null.
    /// </summary>
    internal static string DescribeTarget(CTraderSignInTargetResponse target)
    {
        var environment = target.IsDemo switch
        {
            true => Messages.DsN(),
            false => Messages.Dsm(),
            _ => string.Empty
        };
        return target.Kind switch
        {
            var kind when kind == Messages.pZ() => string.IsNullOrWhiteSpace(target.Label)
                ? Messages.DsL()
                : Messages.Dsk() + target.Label + Messages.Ta(),
            var kind when kind == Messages.pz() => Messages.Dsl() + (!string.IsNullOrWhiteSpace(target.Label)
                ? Messages.Ta() + target.Label + Messages.Ta()
                : target.CredentialCacheAccountId?.ToString()),
            _ => Messages.DsM() + target.CredentialCacheAccountId + environment
        };
    }

    /// <summary>
    /// Arms are matched in order, so the Qb case with the DsT error must come before the general Qb
    /// failure case. Any status that matches no arm is shown as in progress. Only the success page
    /// sets OpenAppOnSuccess.
    /// </summary>
    internal static BrowserReturnPage CallbackPage(CTraderSignInProgressResponse progress) => progress.Status switch
    {
        var status when status == Messages.QC() => new BrowserReturnPage(
            BrowserReturnState.Success,
            Messages.Dsq(),
            DescribeTarget(progress.Target) + Messages.DsR())
        {
            Service = Service,
            ReturnLink = ReturnLink,
            OpenAppOnSuccess = true,
            NextStepDetail = Messages.Dsr(),
        },
        var status when status == Messages.py() => new BrowserReturnPage(
            BrowserReturnState.Expired,
            Messages.DsS(),
            Messages.Dss())
        {
            Service = Service,
            ReturnLink = ReturnLink,
            NextStep = Messages.Dsp(),
            NextStepDetail = Messages.DsQ(),
        },
        var status when status == Messages.Qb() && progress.Error == Messages.DsT() => new BrowserReturnPage(
            BrowserReturnState.Cancelled,
            Messages.Dst(),
            Messages.DsU())
        {
            Service = Service,
            ReturnLink = ReturnLink,
            NextStep = Messages.Dsu(),
            NextStepDetail = Messages.DsQ(),
        },
        var status when status == Messages.Qb() => new BrowserReturnPage(
            BrowserReturnState.Failure,
            Messages.DsV(),
            Messages.Dsv())
        {
            Service = Service,
            ReturnLink = ReturnLink,
            Reason = progress.Error ?? Messages.DsW(),
            NextStep = Messages.Dsp(),
            NextStepDetail = Messages.DsQ(),
        },
        _ => new BrowserReturnPage(
            BrowserReturnState.InProgress,
            Messages.Dsw(),
            Messages.DsX())
        {
            Service = Service,
            ReturnLink = ReturnLink,
            NextStepDetail = Messages.Dsx(),
        },
    };

    private sealed class BrowserPageResult : IResult
    {
        private readonly BrowserReturnPage _page;
        private readonly string? _appUrl;

        public BrowserPageResult(BrowserReturnPage page, string? appUrl)
        {
            _page = page;
            _appUrl = appUrl;
        }

        public async Task ExecuteAsync(HttpContext httpContext)
        {
            var response = httpContext.Response;
            // The HTTP status comes from the page's own StatusCode.
            response.StatusCode = _page.StatusCode;
            response.ContentType = Messages.eDv();
            // Headers are assigned by indexer, so each one replaces any earlier value with the
            // same name.
            foreach (var (name, value) in BrowserReturnPage.SecurityHeaders)
                response.Headers[name] = value;

            // The write is cancelled if the client disconnects.
            await response.WriteAsync(_page.Render(_appUrl), httpContext.RequestAborted);
        }
    }
}
