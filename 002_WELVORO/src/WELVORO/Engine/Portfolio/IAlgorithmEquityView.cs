using System.Linq;
using System.Runtime.CompilerServices;
using WELVORO.Core.Models;

namespace WELVORO.Engine.Portfolio;

/// <summary>
/// Read-only view of a specific backtest account's cash and equity curve state. Allows
/// indicators and strategies to query account-relative metrics (e.g., percentage growth
/// from starting equity) without exposing mutable account state or circular type
/// dependencies.
/// </summary>
public interface IAlgorithmEquityView
{
    /// <summary>
    /// Cash alone; equity adds unrealized profit through GetCurrentEquity.
    /// </summary>
    decimal Cash { get; }
    /// <summary>
    /// Base for TotalReturnPct: with 10,000 here and current equity 11,000 it returns 0.1, a
    /// fraction rather than 10.
    /// </summary>
    decimal StartingEquity { get; }
    decimal PeakEquity { get; }
    decimal MaxDrawdown { get; }

    /// <summary>
    /// Current round-trip equity computation: <c>Cash + unrealized</c>.
    /// </summary>
    decimal GetCurrentEquity(decimal unrealizedProfit);

    /// <summary>
    /// Convenience: <c>(currentEquity / StartingEquity - 1)</c> where current equity uses
    /// <paramref name="currentEquity"/> rather than round-trip. Uses stored starting
    /// equity (not intermediate non-zero equity values). Returns zero when
    /// <see cref="StartingEquity"/> is zero.
    /// </summary>
    decimal TotalReturnPct(decimal currentEquity);
}
