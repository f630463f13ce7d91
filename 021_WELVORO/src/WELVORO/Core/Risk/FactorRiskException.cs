/*
 * An argument exception that also carries the code string it was constructed with.
 */
using System;

namespace WELVORO.Core.Risk;

public sealed class FactorRiskException : ArgumentException
{
    private readonly string _code;

    public FactorRiskException(string code, string message)
        : base(message)
    {
        _code = code;
    }

    public string Code => _code;
}
