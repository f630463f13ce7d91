using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Engine;

namespace WELVORO.Api.Endpoints;

/// <summary>
/// HTTP endpoints for installed versioned index-membership snapshots.
/// </summary>
public static class IndexUniverseEndpoints
{
    /// <summary>
    /// Lists installed index-membership snapshots across all index families.
    /// </summary>
    public static IResult ListAll(IndexUniverseStore store) =>
        Results.Ok(store.List());

    /// <summary>
    /// Lists installed snapshots for one index family.
    /// </summary>
    public static IResult ListByIndex(string indexId, IndexUniverseStore store)
    {
        IReadOnlyList<IndexUniverseDescriptor> datasets = store.List(indexId);
        // An index with no installed snapshots is reported as 404, not an empty list.
        return datasets.Count == 0
            ? Results.NotFound(new ErrorResponse
            {
                Error = $"No index-universe datasets are installed for '{indexId}'."
            })
            : Results.Ok(datasets);
    }

    /// <summary>
    /// Gets metadata for one installed index-membership snapshot.
    /// </summary>
    public static IResult Describe(string indexId, string version, IndexUniverseStore store)
    {
        try
        {
            IndexUniverseDataset dataset = store.Get(indexId, version);
            return Results.Ok(IndexUniverseStore.Describe(dataset));
        }
        catch (ArgumentException ex)
        {
            return Results.NotFound(new ErrorResponse { Error = ex.Message });
        }
    }

    /// <summary>
    /// Returns the sorted members active on a date or the sorted union over a range.
    /// </summary>
    public static IResult Membership(
        string indexId,
        string version,
        DateOnly? date,
        DateOnly? startDate,
        DateOnly? endDate,
        IndexUniverseStore store)
    {
        try
        {
            IndexUniverseDataset dataset = store.Get(indexId, version);
            var universe = new IndexUniverse(dataset);
            // With no dates given, the range is the snapshot's last covered day. A lone date gives
            // the range date..date, and a lone startDate gives startDate..startDate.
            DateOnly start = startDate ?? date ?? dataset.CoverageEnd;
            DateOnly end = endDate ?? date ?? start;
            string[] union = universe.Union(start, end);
            // When date is given, Symbols holds only that day's members, sorted ordinally, even if
            // an explicit range is also passed. Otherwise Symbols is the range union.
            string[] members = date is null
                ? union
                : universe.MembersOn(date.Value).Order(StringComparer.Ordinal).ToArray();
            return Results.Ok(new IndexUniverseMembershipResponse
            {
                Dataset = IndexUniverseStore.Describe(dataset),
                StartDate = start,
                EndDate = end,
                Symbols = members,
                UnionSymbols = union,
                UnionCount = union.Length,
                StartMemberCount = universe.MembersOn(start).Count,
                EndMemberCount = universe.MembersOn(end).Count
            });
        }
        catch (ArgumentException ex)
        {
            // Any ArgumentException here, from Get or from the range lookups, becomes 400, whereas
            // Describe maps it to 404.
            return Results.BadRequest(new ErrorResponse { Error = ex.Message });
        }
    }
}
