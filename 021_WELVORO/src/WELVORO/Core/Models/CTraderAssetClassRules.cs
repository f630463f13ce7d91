/*
 * Classifies a bare cTrader symbol name as Crypto, Forex or CFD. Crypto wins first: either the
 * trimmed, upper-cased name was registered as broker-declared crypto (passed in directly, or
 * loaded from security-master CSVs under a data folder), or its root matches a listed base
 * optionally followed by a listed quote. Otherwise a six-letter name made of two listed currency
 * codes is Forex, and anything else is CFD. Registered names and loaded folders live in a registry
 * that is process-wide by default but can be replaced for the current async flow through
 * UseRegistry, whose disposal restores the prior one.
 */
namespace WELVORO.Core.Models;

using System.Collections.Concurrent;
using System.Threading;

/// <summary>
/// Determines whether a bare cTrader symbol name is Crypto, Forex or CFD.
/// </summary>
public static class CTraderAssetClassRules
{
    private static readonly string[] CryptoBases =
    {
        "BTC", "ETH", "LTC", "XRP", "BCH", "ADA", "DOT", "SOL", "DOGE", "AVAX", "LINK", "MATIC"
    };

    /// <summary>
    /// Allowed remainders after a matched base, e.g. "ETHBTC" splits into base ETH and remainder
    /// BTC, which is listed, so it counts as crypto.
    /// </summary>
    private static readonly string[] CryptoQuotes =
    {
        "USD", "EUR", "GBP", "JPY", "CAD", "CHF", "AUD", "NZD", "USDT", "USDC", "BTC", "ETH"
    };

    /// <summary>
    /// Both three-letter halves of a six-letter name must appear here for Forex: "EURSEK"
    /// qualifies, "EURTRY" does not.
    /// </summary>
    private static readonly string[] ForexCodes =
    {
        "USD", "EUR", "GBP", "JPY", "CHF", "AUD", "CAD", "NZD", "SEK", "NOK", "DKK", "SGD", "HKD", "ZAR", "MXN"
    };

    /// <summary>
    /// AsyncLocal lets a registry installed by UseRegistry flow into awaited continuations of the
    /// same logical call, while other flows keep their own value or fall back to the default.
    /// </summary>
    private static readonly AsyncLocal<BrokerCryptoNameRegistry?> AmbientRegistry = new();
    private static readonly BrokerCryptoNameRegistry DefaultRegistry = new();

    private sealed class BrokerCryptoNameRegistry
    {
        /// <summary>
        /// Keys are stored trimmed and upper-cased, so ordinal comparison is enough; the byte
        /// values are ignored and the dictionary serves as a concurrent set.
        /// </summary>
        public readonly ConcurrentDictionary<string, byte> Names = new(StringComparer.Ordinal);
        /// <summary>
        /// Folder keys are trimmed paths compared case-insensitively, so the same folder in another
        /// casing loads only once per registry.
        /// </summary>
        public readonly ConcurrentDictionary<string, byte> Folders = new(StringComparer.OrdinalIgnoreCase);
    }

    private sealed class BrokerCryptoNameRegistryScope : IDisposable
    {
        private readonly BrokerCryptoNameRegistry? previous;

        public BrokerCryptoNameRegistryScope(BrokerCryptoNameRegistry? previous)
        {
            this.previous = previous;
        }

        /// <summary>
        /// Restores the registry that was ambient before the scope, which may be null, meaning the
        /// default.
        /// </summary>
        public void Dispose() => AmbientRegistry.Value = previous;
    }

    /// <summary>
    /// Every read and write below goes through this property, so the active registry is picked at
    /// each call rather than cached.
    /// </summary>
    private static BrokerCryptoNameRegistry Registry => AmbientRegistry.Value ?? DefaultRegistry;
    private static ConcurrentDictionary<string, byte> BrokerCryptoNames => Registry.Names;
    private static ConcurrentDictionary<string, byte> LoadedDataFolders => Registry.Folders;

    internal static IDisposable UseRegistry(object registry)
    {
        BrokerCryptoNameRegistry? previous = AmbientRegistry.Value;
        // The cast throws if the argument did not come from CreateRegistry.
        AmbientRegistry.Value = (BrokerCryptoNameRegistry)registry;
        return new BrokerCryptoNameRegistryScope(previous);
    }

    /// <summary>
    /// Returned as object so outside callers can hold a registry without seeing its private type.
    /// </summary>
    internal static object CreateRegistry() => new BrokerCryptoNameRegistry();

    /// <summary>
    /// Registers broker CSV names classified as Crypto for IsCrypto checks.
    /// </summary>
    public static void RegisterBrokerCrypto(IEnumerable<string> symbolNames)
    {
        foreach (string? name in symbolNames)
        {
            // Null or blank entries normalize to empty and are skipped; TryAdd ignores duplicates.
            string normalized = name?.Trim().ToUpperInvariant() ?? string.Empty;
            if (normalized.Length > 0)
            {
                BrokerCryptoNames.TryAdd(normalized, 0);
            }
        }
    }

    /// <summary>
    /// True when the symbol is in the broker's CSV as Crypto but is not a recognized crypto root.
    /// </summary>
    public static bool IsBrokerDeclaredCryptoOnly(string symbolName)
    {
        string normalized = (symbolName ?? string.Empty).Trim().ToUpperInvariant();
        // A broker-listed "PEPEUSD" gives true, while a broker-listed "BTCUSD" gives false because
        // it is already a recognized root.
        return BrokerCryptoNames.ContainsKey(normalized) && !IsRecognizedCrypto(symbolName);
    }

    /// <summary>
    /// Security-master files in <paramref name="dataFolder"/> that declare Crypto for the symbol.
    /// </summary>
    public static IReadOnlyList<string> FindSecurityMastersDeclaringCrypto(string dataFolder, string symbolName)
    {
        string securityMasterDir = Path.Combine(dataFolder, "symbol-properties");
        if (!Directory.Exists(securityMasterDir))
        {
            return Array.Empty<string>();
        }

        string expected = (symbolName ?? string.Empty).Trim();
        // Sorted ordinally so the result does not depend on file-system enumeration order.
        return Directory.GetFiles(securityMasterDir, "*security-master*")
            .Where(path => ReadCategories(path).Contains(expected, StringComparer.OrdinalIgnoreCase))
            .OrderBy(path => path, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Returns the symbol-column value of every row whose category column equals Crypto, ignoring
    /// case.
    /// </summary>
    private static List<string> ReadCategories(string securityMasterPath)
    {
        var categories = new List<string>();
        try
        {
            using var reader = new StreamReader(securityMasterPath);
            string[]? header = reader.ReadLine()?.Split(',');
            if (header == null)
            {
                return categories;
            }

            // Header names are matched exactly and case-sensitively; a file without both columns
            // contributes nothing.
            int symbolIndex = Array.IndexOf(header, "symbol");
            int categoryIndex = Array.IndexOf(header, "category");
            if (symbolIndex < 0 || categoryIndex < 0)
            {
                return categories;
            }

            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                string[] fields = line.Split(',');
                // Rows too short to hold both columns are skipped rather than failing the file.
                if (fields.Length <= Math.Max(symbolIndex, categoryIndex))
                {
                    continue;
                }

                if (string.Equals(fields[categoryIndex].Trim(), "Crypto", StringComparison.OrdinalIgnoreCase))
                {
                    categories.Add(fields[symbolIndex]);
                }
            }
        }
        catch (IOException)
        {
        }

        // An IOException while opening or reading returns whatever was collected before it,
        // possibly nothing.
        return categories;
    }

    /// <summary>
    /// Loads broker-declared Crypto names from LEAN security-master CSVs under the data folder.
    /// </summary>
    public static int LoadBrokerCryptoFromSecurityMasters(string dataFolder, bool force = false)
    {
        if (string.IsNullOrWhiteSpace(dataFolder))
        {
            return 0;
        }

        // Each folder is loaded once per registry unless force is set; it is marked before the
        // directory check, so a folder missing on the first call is not retried without force.
        if (!force && !LoadedDataFolders.TryAdd(dataFolder.Trim(), 0))
        {
            return 0;
        }

        string securityMasterDir = Path.Combine(dataFolder, "symbol-properties");
        if (!Directory.Exists(securityMasterDir))
        {
            return 0;
        }

        var cryptoNames = new List<string>();
        string[] files = Directory.GetFiles(securityMasterDir, "*security-master*");
        for (var fileIdx = 0; fileIdx < files.Length; fileIdx++)
        {
            string path = files[fileIdx];
            cryptoNames.AddRange(ReadCategories(path));
        }

        RegisterBrokerCrypto(cryptoNames);
        // The count includes duplicates across rows and files, so it can exceed the number of
        // newly registered names.
        return cryptoNames.Count;
    }

    /// <summary>
    /// True when the name is a known crypto root or was declared crypto by the broker CSV.
    /// </summary>
    public static bool IsCrypto(string symbolName)
    {
        // Normalization is skipped entirely while nothing is registered.
        if (!BrokerCryptoNames.IsEmpty)
        {
            string normalized = (symbolName ?? string.Empty).Trim().ToUpperInvariant();
            if (BrokerCryptoNames.ContainsKey(normalized))
            {
                return true;
            }
        }

        return IsRecognizedCrypto(symbolName);
    }

    private static bool IsRecognizedCrypto(string symbolName)
    {
        // E.g. "btcusd_sb" gives root BTCUSD, prefix BTC leaves USD, a listed quote, so true;
        // "BTCXYZ" leaves XYZ, so false.
        string root = RootName(symbolName);
        for (var baseIdx = 0; baseIdx < CryptoBases.Length; baseIdx++)
        {
            string baseAsset = CryptoBases[baseIdx];
            if (!root.StartsWith(baseAsset, StringComparison.Ordinal))
            {
                continue;
            }

            string remainder = root.Substring(baseAsset.Length);
            if (remainder.Length == 0 || Array.IndexOf(CryptoQuotes, remainder) >= 0)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Strips cTrader suffixes on the outer name (e.g. BTCUSD_SB becomes BTCUSD).
    /// </summary>
    public static string RootName(string symbolName)
    {
        string root = (symbolName ?? string.Empty).Trim().ToUpperInvariant();
        // Everything from the first underscore or dot onward is dropped, e.g. "ETHUSD.FXCM"
        // becomes "ETHUSD".
        int suffixIndex = root.IndexOfAny(new[] { '_', '.' });
        if (suffixIndex >= 0)
        {
            root = root.Substring(0, suffixIndex);
        }

        return root.Replace("_SB", string.Empty, StringComparison.Ordinal)
            .Replace(".FXCM", string.Empty, StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns whether the cTrader symbol should be classified as Crypto, Forex or CFD.
    /// </summary>
    public static AssetClass Determine(string symbolName)
    {
        if (IsCrypto(symbolName))
        {
            return AssetClass.Crypto;
        }

        string name = (symbolName ?? string.Empty).Trim().ToUpperInvariant();
        // The Forex test uses the full name, not the root, so a suffixed pair such as "EURUSD_SB"
        // is longer than six characters and falls through to CFD.
        if (name.Length == 6 &&
            name.All(char.IsAsciiLetter))
        {
            // Splits into two three-letter codes, e.g. "GBPJPY" becomes GBP and JPY.
            string left = name.Substring(0, 3);
            string right = name.Substring(3);
            if (Array.IndexOf(ForexCodes, left) >= 0 &&
                Array.IndexOf(ForexCodes, right) >= 0)
            {
                return AssetClass.Forex;
            }
        }

        return AssetClass.CFD;
    }
}
