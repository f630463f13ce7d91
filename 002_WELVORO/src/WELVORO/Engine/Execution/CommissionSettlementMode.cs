using System.Runtime.CompilerServices;
using WELVORO.Core.Models;
using WELVORO.Data;
using WELVORO.Engine;
using WELVORO.Engine.Native;

namespace WELVORO.Engine.Execution;

/// <summary>
/// How commission is settled against an account.
/// </summary>
public enum CommissionSettlementMode
{
    /// <summary>
    /// Immediate is the zero value, so an unset settlement mode defaults to it.
    /// </summary>
    Immediate = 0,
    AccumulationPeriodEnd = 1,
}
