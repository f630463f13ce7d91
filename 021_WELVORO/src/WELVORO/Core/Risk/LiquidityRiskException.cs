namespace WELVORO.Core.Risk;

/// <summary>
/// Thrown for invalid Liquidity Risk inputs.
/// </summary>
public sealed class LiquidityRiskException : ArgumentException
{
    private readonly string _code;

    /// <summary>
    /// Callers can branch on Code without parsing the message; ParamName stays null.
    /// </summary>
    public LiquidityRiskException(string code, string message)
        : base(message)
    {
        _code = code;
    }

    /// <summary>Stable machine-readable error code.</summary>
    public string Code => _code;
}
