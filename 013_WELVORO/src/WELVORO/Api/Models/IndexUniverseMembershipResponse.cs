using System;

namespace WELVORO.Api.Models;
/// <summary>
/// One page of membership data; TotalCount is independent of the Page and PageSize shown.
/// </summary>
public sealed record IndexUniverseMembershipResponse(
    IndexUniverseDescription Description, DateOnly From, DateOnly To, string[] Constituents, string[] SnapshotDates,
    int Page, int PageSize, int TotalCount);
