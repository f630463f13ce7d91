namespace WELVORO.Api.Services.AccountFigures;

public static partial class CTraderAccountEventMapper
{
    /// <summary>An Open API money amount is an integer in units of 10^-moneyDigits of the deposit currency.</summary>
    private static decimal ScaleProtoMoney(long value, uint moneyDigits)
    {
        var scaled = (decimal)value;
        for (var digit = 0u; digit < moneyDigits; digit++)
            scaled /= 10m;
        return scaled;
    }
}
