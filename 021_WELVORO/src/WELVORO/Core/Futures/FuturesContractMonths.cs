using System.Globalization;

namespace WELVORO.Core.Futures;

/// <summary>An expiry month as the contract month number of <see cref="FuturesContractSpec.ContractMonth"/> (yyyymm).</summary>
public static class FuturesContractMonths
{
    /// <summary>yyyy-MM or yyyyMM as yyyymm; null for a blank value; a malformed one throws.</summary>
    public static int? Parse(string? expiryMonth)
    {
        if (string.IsNullOrWhiteSpace(expiryMonth))
            return null;
        var text = expiryMonth.Trim();
        return DateTime.TryParseExact(text, ["yyyy-MM", "yyyyMM"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var month)
            ? month.Year * 100 + month.Month
            : throw new ArgumentException($"Invalid futures expiry month '{expiryMonth}'; use yyyy-MM.", nameof(expiryMonth));
    }
}
