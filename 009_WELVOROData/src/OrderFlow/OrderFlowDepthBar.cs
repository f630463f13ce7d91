/*
 * One timestamped depth bar holding bid and ask maps sorted ascending by key, plus optional
 * closing bid and ask.
 */
using System;
using System.Collections.Generic;

namespace WELVORO.Data.OrderFlow;

public sealed class OrderFlowDepthBar
{
    private readonly SortedDictionary<decimal, decimal> _bids = [];
    private readonly SortedDictionary<decimal, decimal> _asks = [];

    public required DateTime Time { get; init; }
    /// <summary>
    /// Bids and Asks return the inner maps themselves, so callers fill them in place.
    /// </summary>
    public SortedDictionary<decimal, decimal> Bids => _bids;
    public SortedDictionary<decimal, decimal> Asks => _asks;
    public decimal? BidClose { get; set; }
    public decimal? AskClose { get; set; }
}
