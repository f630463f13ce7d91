using System.Runtime.CompilerServices;
using WELVORO.Core.Futures;
using WELVORO.Core.Models;
using WELVORO.Data;
using WELVORO.Engine;
using WELVORO.Engine.Portfolio;

namespace WELVORO.Engine.Execution;

/// <summary>
/// How margin responds when an already open slot's exposure changes.
/// </summary>
public enum MarginRecalculationMode
{
    /// <summary>
    /// LockedAtFill is zero, so a default-initialized setting selects it.
    /// </summary>
    LockedAtFill = 0,
    RecalculateOnExposureChange = 1
}
