using System.Runtime.CompilerServices;
using WELVORO.Core.MarketData;
using WELVORO.Core.Models;
using WELVORO.Core.Futures;
using WELVORO.Data;
using WELVORO.Engine;
using WELVORO.Engine.CorporateActions;
using WELVORO.Engine.Execution;
using WELVORO.Engine.Market;
using WELVORO.Engine.Native;
using Microsoft.Extensions.Logging;

namespace WELVORO.Engine.Portfolio;

/// <summary>
/// Represents how an account's curve is stored during a long backtest.
/// </summary>
/// <remarks>
/// Retention controls memory growth. It does not change execution, cash, margin, or drawdown
/// measurement.
/// </remarks>
public enum EquityCurveRetentionMode
{
    /// <summary>
    /// Full is the zero value, so a default-initialized field of this type selects it.
    /// </summary>
    Full = 0,
    /// <summary>
    /// Explicit numbers keep each member's meaning stable if members are reordered or settings are
    /// stored as numbers.
    /// </summary>
    DailyExtrema = 1,
    Endpoints = 2
}
