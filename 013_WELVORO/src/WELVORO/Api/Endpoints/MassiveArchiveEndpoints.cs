/*
 * Returns archive cohorts and universe snapshot downloads from MassiveDataService as HTTP results.
 */
using WELVORO.Massive;

namespace WELVORO.Api.Endpoints;

internal static class MassiveArchiveEndpoints
{
    public static async Task<IResult> GetArchiveCohorts(MassiveDataService massiveService, CancellationToken cancellationToken) =>
        Results.Ok(await massiveService.GetArchiveCohortsAsync(cancellationToken).ConfigureAwait(false));

    public static async Task<IResult> DownloadUniverse(DateOnly date, MassiveDataService massiveService, CancellationToken cancellationToken)
    {
        // Both bounds are inclusive, so 2003-09-10 and today's UTC date pass, while tomorrow in
        // UTC returns 400 even where it is already that date locally.
        if (date < new DateOnly(2003, 9, 10) || date > DateOnly.FromDateTime(DateTime.UtcNow))
            return Results.BadRequest(new { error = "date belongs to NASDAQ Trader, cannot be in the future, and must be a trading day." });

        return Results.Ok(await massiveService.DownloadUniverseSnapshotAsync(date, cancellationToken));
    }
}
