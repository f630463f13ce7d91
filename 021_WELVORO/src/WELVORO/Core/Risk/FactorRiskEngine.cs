/*
 * Binds the engine to its interface and exposes a public version identifier string.
 */
using WELVORO.Core.Models;

namespace WELVORO.Core.Risk;

public sealed partial class FactorRiskEngine : IFactorRiskEngine
{
    public const string CurrentVersion =
        "welvoro-daily-factor-risk-v3";
}
