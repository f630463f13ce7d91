/*
 * Declares two internal native-runtime contracts: lifecycle calls (initialize, reset, shutdown)
 * and currency conversion between two currency codes at a timestamp.
 */
using Microsoft.Extensions.Logging;

namespace WELVORO.Engine.Native.Services
{
    internal interface INativeRuntimeLifecycle
    {
        void Initialize();
        void Reset();
        void Shutdown();
    }

    internal interface INativeCurrencyConverter
    {
        decimal Convert(string fromCurrency, string toCurrency, decimal amount, System.DateTime timestamp);

        /// <summary>
        /// Takes no amount and returns an observation instead of a converted value.
        /// </summary>
        WELVORO.Engine.Native.NativeCurrencyConversionObservation Observe(string fromCurrency, string toCurrency, System.DateTime timestamp);
    }
}
