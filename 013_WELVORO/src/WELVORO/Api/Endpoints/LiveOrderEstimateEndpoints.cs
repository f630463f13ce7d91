/*
 * Runs a caller-supplied order-estimate delegate for a session and quantity and maps the outcome
 * to an HTTP result. A response becomes 200 and null becomes an empty 404. Five exception types
 * each get their own status, and any other exception propagates.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Security;

namespace WELVORO.Api.Endpoints;

public static class LiveOrderEstimateEndpoints
{
    public static async System.Threading.Tasks.Task<IResult> EstimateAsync(string sessionToken, decimal quantity,
        Func<string, decimal, CancellationToken, Task<LiveOrderEstimateResponse>> estimateOrder,
        CancellationToken ct)
    {
        Microsoft.AspNetCore.Http.IResult result;
        try
        {
            LiveOrderEstimateResponse liveOrderEstimateResponse = await estimateOrder(sessionToken, quantity, ct);
            result = ((liveOrderEstimateResponse != null) ? Results.Ok(liveOrderEstimateResponse) : Results.NotFound());
        }
        catch (ArgumentException ex)
        {
            // ArgumentException also catches its subclasses, such as ArgumentOutOfRangeException,
            // so all of them give 400.
            result = Results.BadRequest(new ErrorResponse
            {
                Error = ex.Message
            });
        }
        catch (NotSupportedException ex2)
        {
            result = Results.Problem(ex2.Message, null, 422, null, null);
        }
        catch (ProfessionalTierRequiredException ex4)
        {
            // This catch sits ahead of InvalidOperationException, so if the type derives from it,
            // the tier result still wins over 409.
            result = CustomerReleaseMode.ProfessionalTierRequiredResult(ex4.Message);
        }
        catch (InvalidOperationException ex3)
        {
            result = Results.Problem(ex3.Message, null, 409, null, null);
        }
        catch (TimeoutException ex6)
        {
            // Unlike the other problem results, this one sets a title naming a market-data timeout
            // alongside the 504.
            result = Results.Problem(ex6.Message, null, 504, "live_order_estimate_market_data_timeout");
        }
        return result;
    }
}
