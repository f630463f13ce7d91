/*
 * Checks a set of factor risk proxy definitions and returns them after a per-item mapping, or
 * throws ArgumentException at the first rule broken. The set must hold 1 to 256 entries, no entry
 * may match the rejecting predicate, and the keys picked by a second delegate must be ordinally
 * distinct. Each mapped proxy must use one of two accepted return transforms. A proxy on the
 * second transform stands alone, while one on the first must name another proxy in the set that
 * uses the second transform and shares its quote currency.
 */
using WELVORO.Api.Models;

namespace Backtesting;

internal static partial class FactorRiskProxyResolver
{
    internal static IReadOnlyList<FactorRiskProxyDefinition> ResolveProxies(IEnumerable<FactorRiskProxyDefinition> definitions)
    {
        FactorRiskProxyDefinition[] proxies = definitions.ToArray();
        // Both ends are inclusive, so 1 and 256 entries pass while 0 or 257 throw.
        bool invalidCount = proxies.Length < 1 || proxies.Length > 256;
        if (invalidCount
            || proxies.Any(ProxyDelegateCache.ProxyLambdas.syp)
            || proxies.Select(ProxyDelegateCache.ProxyLambdas.syq).Distinct(StringComparer.Ordinal).Count() != proxies.Length)
        {
            throw new ArgumentException(Localization.Messages.tD());
        }

        // The mapping runs only after the input passes, and every later check reads the mapped
        // array rather than the input.
        FactorRiskProxyDefinition[] resolved = proxies.Select(ProxyDelegateCache.ProxyLambdas.syr).ToArray();
        // ToDictionary throws ArgumentException if two mapped entries give the same key.
        Dictionary<string, FactorRiskProxyDefinition> byId = resolved.ToDictionary(ProxyDelegateCache.ProxyLambdas.sys, StringComparer.Ordinal);
        foreach (FactorRiskProxyDefinition proxy in resolved)
        {
            string transform = proxy.ReturnTransform;
            bool supported = transform == Localization.Messages.td() || transform == Localization.Messages.FY();
            if (!supported)
            {
                throw new ArgumentException(Localization.Messages.tE() + proxy.Id + Localization.Messages.te());
            }

            // A proxy on the second transform must carry no benchmark and skips the rest of the
            // checks.
            if (proxy.ReturnTransform == Localization.Messages.FY())
            {
                if (proxy.BenchmarkId != null)
                {
                    throw new ArgumentException(Localization.Messages.tF() + proxy.Id + Localization.Messages.tf());
                }

                continue;
            }

            if (proxy.BenchmarkId == null
                || !byId.TryGetValue(proxy.BenchmarkId, out FactorRiskProxyDefinition benchmark)
                || proxy.Id == benchmark.Id)
            {
                throw new ArgumentException(Localization.Messages.tG() + proxy.Id + Localization.Messages.tg());
            }

            // Benchmarks must be on the second transform, so a chain is never more than one level
            // deep.
            if (benchmark.ReturnTransform != Localization.Messages.FY())
            {
                throw new ArgumentException(Localization.Messages.tH() + benchmark.Id + Localization.Messages.th());
            }

            // Blank currencies fail, and the match ignores case, so "usd" and "USD" pass.
            if (string.IsNullOrWhiteSpace(proxy.QuoteCurrency)
                || string.IsNullOrWhiteSpace(benchmark.QuoteCurrency)
                || !proxy.QuoteCurrency.Equals(benchmark.QuoteCurrency, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException(
                    Localization.Messages.tG() + proxy.Id + Localization.Messages.tI() + benchmark.Id + Localization.Messages.ti());
            }
        }

        return resolved;
    }
}
