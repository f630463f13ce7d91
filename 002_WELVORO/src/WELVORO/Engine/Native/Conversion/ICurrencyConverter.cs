using WELVORO.Core.Models;
using WELVORO.Engine.Native;

namespace WELVORO.Engine.Native.Conversion;

/// <summary>
/// Converts amounts between currencies through the configured conversion routes.
/// </summary>
internal interface ICurrencyConverter
{
    decimal Convert(string fromCurrency, string toCurrency, decimal amount, DateTime observationTimeUtc);

    NativeCurrencyConversionObservation ConvertForLedger(string fromCurrency, string toCurrency, DateTime observationTimeUtc);
}
