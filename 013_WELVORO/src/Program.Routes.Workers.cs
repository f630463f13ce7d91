using WELVORO.Api.Security;
using WELVORO.Api.Services;

public partial class Program
{
    // The worker routes, and the health answer the worker client pings on a worker (which runs
    // this same API).
    static partial void MapWorkerHandlers(WebApplication app)
    {
        app.MapGet("/health", () => Results.Ok());

        // The tier check runs before any worker is touched, and a refusal returns the
        // professional-tier result.
        app.MapDelete("/api/workers/{workerId}", async (IProfessionalTierGate gate, CancellationToken cancellationToken, WorkerManagementService workerService, string workerId) =>
        {
            if (!await gate.IsProfessionalAllowedAsync(cancellationToken))
            {
                return CustomerReleaseMode.ProfessionalTierRequiredResult(Localization.Messages.ProfessionalTierRequired());
            }

            // CancellationToken.None lets the removal finish even if the client disconnects.
            var result = await workerService.RemoveWorkerAsync(workerId, CancellationToken.None);
            return result.IsSuccess ? Results.Ok(result) : Results.BadRequest(result);
        });
        // host and user bind from the query string. Minimal APIs require non-nullable strings, so
        // a missing value gets 400.
        app.MapGet("/api/workers/{workerId}/ssh-setup", async (IProfessionalTierGate gate, CancellationToken cancellationToken, WorkerManagementService workerService, string workerId, string host, string user) =>
        {
            if (!await gate.IsProfessionalAllowedAsync(cancellationToken))
            {
                return CustomerReleaseMode.ProfessionalTierRequiredResult(Localization.Messages.ProfessionalTierRequired());
            }

            return Results.Ok(workerService.GetSshSetupInfo(workerId, host, user));
        });
    }
}
