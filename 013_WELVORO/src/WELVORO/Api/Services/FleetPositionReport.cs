using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

/// <summary>One session's report of an open position on a broker account.</summary>
public sealed record FleetPositionReport(string? SessionId, string? AccountKey, string? AccountMode, LivePositionDto Position);
