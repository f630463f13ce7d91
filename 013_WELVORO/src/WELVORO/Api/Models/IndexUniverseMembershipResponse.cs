/*
 * Paged response for index-universe membership queries. It pairs a description and a date range
 * with arrays of constituents and snapshot dates. Extra init-only properties carry the dataset
 * descriptor, the start and end dates, symbol lists and member counts alongside the positional
 * values.
 */
using System;

namespace WELVORO.Api.Models;
public sealed record IndexUniverseMembershipResponse(
    IndexUniverseDescription Description, DateOnly From, DateOnly To, string[] Constituents, string[] SnapshotDates,
    int Page, int PageSize, int TotalCount)
{
    /// <summary>The membership the index-universe route answers: the members on a day or over a range.</summary>
    public IndexUniverseMembershipResponse() : this(null!, default, default, [], [], 0, 0, 0)
    {
    }

    public WELVORO.Api.Services.IndexUniverseDescriptor? Dataset { get; init; }
    public DateOnly StartDate { get; init; }
    public DateOnly EndDate { get; init; }
    public string[] Symbols { get; init; } = [];
    public string[] UnionSymbols { get; init; } = [];
    public int UnionCount { get; init; }
    public int StartMemberCount { get; init; }
    public int EndMemberCount { get; init; }
}
