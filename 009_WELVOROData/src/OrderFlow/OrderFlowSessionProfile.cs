/*
 * One trading date's volume profiles: a full-session map and a regular-hours map of cells sorted
 * ascending by decimal key, with session bounds and volume totals.
 */
using System;
using System.Collections.Generic;

namespace WELVORO.Data.OrderFlow;

public sealed class OrderFlowSessionProfile
{
    /// <summary>
    /// Both maps are returned by reference for in-place filling; Volume and RthVolume are set
    /// separately, not computed from them.
    /// </summary>
    private readonly SortedDictionary<decimal, OrderFlowCell> _profile = [];
    private readonly SortedDictionary<decimal, OrderFlowCell> _rthProfile = [];

    public required DateOnly TradingDate { get; init; }
    public required DateTime StartUtc { get; init; }
    public required DateTime EndUtc { get; init; }
    public DateTime? RthStartUtc { get; init; }
    public DateTime? RthEndUtc { get; init; }
    public SortedDictionary<decimal, OrderFlowCell> Profile => _profile;
    public SortedDictionary<decimal, OrderFlowCell> RthProfile => _rthProfile;
    public decimal Volume { get; set; }
    public decimal RthVolume { get; set; }
}
