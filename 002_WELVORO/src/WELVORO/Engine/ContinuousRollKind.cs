/*
 * Lists the four kinds of outcome a continuous futures roll is classified under.
 */
using WELVORO.Core.Models;

namespace WELVORO.Engine;

public enum ContinuousRollKind
{
    AutoRoll,
    RollPosition,
    LastSafeDayClose,
    MissingContractData
}
