/*
 * Holds the application's settings tree and derives file locations and time zones from it. The
 * data folder is recomputed on every read from an environment variable, the property for the
 * running OS, a stored fallback and finally the local application data folder. GetResultsFolder
 * and ResolvePath build on that value, so a change to any of these sources shows up on the next
 * call. The path-dialect checks look only at a string's shape against the running OS.
 * GetTimezoneForSource looks up a per-source zone ID, retries with a Windows/IANA alias when the
 * system lacks the ID, and otherwise falls back to UTC.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace WELVORO.Core.Configuration;

public sealed class WelvoroConfiguration
{
    /// <summary>
    /// Fallback written by the DataFolder setter; it is used only after the environment variable
    /// and the per-OS property come up empty, and only if it is an absolute path for the running
    /// OS.
    /// </summary>
    private string? dataFolder;

    /// <summary>
    /// Only the property matching the running OS is consulted, and an empty string counts as unset,
    /// so a config file can carry all three without conflict.
    /// </summary>
    public string? DataFolderWindows { get; set; }

    public string? DataFolderMac { get; set; }

    public string? DataFolderLinux { get; set; }

    /// <summary>
    /// The setter only stores a fallback. Each read recomputes the value in this order: the
    /// WELVORO_DATA_FOLDER variable, the property for the running OS, the stored value if it is a
    /// native absolute path, then the shared app data folder. Reading back right after an
    /// assignment can therefore return something else.
    /// </summary>
    public string? DataFolder
    {
        get => GetDefaultDataFolder();
        set => dataFolder = value;
    }

    /// <summary>
    /// Example on Linux with no environment variable and an empty DataFolderLinux: a stored value
    /// of C:\data is not native there, so the result is the shared folder under local application
    /// data.
    /// </summary>
    private string? GetDefaultDataFolder()
    {
        var environmentOverride = Environment.GetEnvironmentVariable("WELVORO_DATA_FOLDER");
        if (!string.IsNullOrEmpty(environmentOverride))
        {
            return environmentOverride;
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && !string.IsNullOrEmpty(DataFolderWindows))
        {
            return DataFolderWindows;
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX) && !string.IsNullOrEmpty(DataFolderMac))
        {
            return DataFolderMac;
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux) && !string.IsNullOrEmpty(DataFolderLinux))
        {
            return DataFolderLinux;
        }

        if (!string.IsNullOrEmpty(dataFolder) && LooksLikeNativeOsPath(dataFolder))
        {
            return dataFolder;
        }

        return GetSharedAppDataFolder();
    }

    /// <summary>
    /// Detects whether <paramref name="path"/> is an absolute path in the dialect
    /// of the currently running OS: a drive-letter path on Windows, a path that
    /// starts with <c>/</c> elsewhere.
    /// </summary>
    internal static bool LooksLikeNativeOsPath(string? path)
    {
        // Null, empty and whitespace-only inputs are never treated as native paths.
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        // Any letter followed by a colon counts, so C:data also passes on Windows even though it
        // has no separator.
        bool hasDriveLetter = path.Length >= 2 && path[1] == ':' && char.IsLetter(path[0]);
        bool hasLeadingSlash = path.StartsWith('/');
        // On non-Windows hosts only a leading slash matters; C:\x returns false there, and /srv
        // returns false on Windows.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return hasLeadingSlash;
        }

        return hasDriveLetter;
    }

    /// <summary>
    /// Whether <paramref name="path"/> is an absolute path written in an OS dialect
    /// other than the currently running one — e.g. <c>/Users/.../welvoro</c> inside a
    /// config file when the host runs on Windows.
    /// </summary>
    public static bool IsForeignOsPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        // On non-Windows hosts this combined with !hasLeadingSlash reduces to the drive-letter
        // test: D:\w gives true and /srv gives false on Linux, while on Windows /Users/x gives
        // true.
        bool rootedForOtherHosts = (path.Length >= 2 && path[1] == ':' && char.IsLetter(path[0]))
            || path.StartsWith("/", StringComparison.Ordinal);
        bool hasLeadingSlash = path.StartsWith('/');
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return rootedForOtherHosts && !hasLeadingSlash;
        }

        return hasLeadingSlash;
    }

    /// <summary>
    /// Uses the per-user local application data folder with two fixed subfolders, so every
    /// configuration without overrides resolves to the same place for that user.
    /// </summary>
    private static string? GetSharedAppDataFolder()
    {
        var appFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(appFolder, "Torbenex.WELVORO", "data");
    }

    /// <summary>
    /// Sections start as default instances so callers see default values, but they stay nullable
    /// because a loader may assign null.
    /// </summary>
    public BacktestConfiguration? Backtest { get; set; } = new();

    public ApiConfiguration? Api { get; set; } = new();

    public NativeExecutionConfiguration? NativeExecution { get; set; } = new();

    public LicensingConfiguration? Licensing { get; set; } = new();

    public McpConfiguration? Mcp { get; set; } = new();

    public LiveBrokerRelayConfiguration? LiveBrokerRelay { get; set; } = new();

    public PlatformServicesConfiguration? PlatformServices { get; set; } = new();

    public BrokerManagerConfiguration? BrokerManager { get; set; } = new();

    public StorageConfiguration? Storage { get; set; } = new();

    /// <summary>
    /// A null Storage or ResultsFolder gives "results", so /srv/welvoro becomes /srv/welvoro/results.
    /// Path.Combine drops earlier parts when a later one is rooted, so a rooted ResultsFolder
    /// replaces the data folder.
    /// </summary>
    public string GetResultsFolder()
    {
        var resultsFolder = Storage?.ResultsFolder ?? "results";
        return Path.Combine(DataFolder, resultsFolder);
    }

    /// <summary>
    /// Resolves against the live DataFolder value on each call. Example on Linux with a data folder
    /// of /srv/welvoro: logs/a.txt gives /srv/welvoro/logs/a.txt, /tmp/x is returned unchanged, and
    /// a blank input returns the data folder itself.
    /// </summary>
    public string ResolvePath(string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            return DataFolder;
        }

        if (Path.IsPathRooted(relativePath) && LooksLikeNativeOsPath(relativePath))
        {
            return relativePath;
        }

        return Path.Combine(DataFolder, relativePath);
    }

    public LoggingConfiguration? Logging { get; set; } = new();

    public CTraderApiConfiguration? CTrader { get; set; } = new();

    public InteractiveBrokersApiConfiguration? InteractiveBrokers { get; set; } = new();

    public MassiveApiConfiguration? Massive { get; set; } = new();

    public ScreenerConfiguration? Screener { get; set; } = new();

    public FactorRiskClassificationConfiguration? FactorRiskClassification { get; set; } = new();

    public AlpacaApiConfiguration? Alpaca { get; set; } = new();

    public BinanceApiConfiguration? Binance { get; set; } = new();

    public RithmicApiConfiguration? Rithmic { get; set; } = new();

    public CqgApiConfiguration? Cqg { get; set; } = new();

    public FuturesRollWarningConfiguration? FuturesRollWarnings { get; set; } = new();

    public FuturesRollConfiguration? FuturesRoll { get; set; } = new();

    public MarketDepthRecordingConfiguration? MarketDepthRecording { get; set; } = new();

    public List<RemoteWorkerConfiguration>? RemoteWorkers { get; set; } = [];

    /// <summary>
    /// Unlike the sections around it this has no initializer, so it stays null until something
    /// assigns it.
    /// </summary>
    public PluginsConfiguration? Plugins { get; set; }

    public UiControlConfiguration? Ui { get; set; } = new();

    /// <summary>
    /// The built-in entries use case-insensitive keys; a dictionary assigned through the setter
    /// keeps whatever comparer it was built with.
    /// </summary>
    public Dictionary<string, DataSourceConfiguration> DataSources { get; set; } = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ctrader"] = new DataSourceConfiguration { Timezone = "Eastern Standard Time" },
        ["ib"] = new DataSourceConfiguration { Timezone = "Eastern Standard Time" },
        ["rithmic"] = new DataSourceConfiguration { Timezone = "Eastern Standard Time" },
        ["cqg"] = new DataSourceConfiguration { Timezone = "Eastern Standard Time" },
        ["nt8"] = new DataSourceConfiguration { Timezone = "UTC" },
        ["sierra"] = new DataSourceConfiguration { Timezone = "UTC" },
    };

    /// <summary>
    /// An unknown source, or one with an empty Timezone, yields UTC. An ID the system cannot find
    /// is retried once through the alias table; if the ID has no alias, the method also falls back
    /// to UTC.
    /// </summary>
    public TimeZoneInfo GetTimezoneForSource(string source)
    {
        if (DataSources.TryGetValue(source, out var sourceConfiguration) && !string.IsNullOrEmpty(sourceConfiguration.Timezone))
        {
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById(sourceConfiguration.Timezone);
            }
            catch (TimeZoneNotFoundException)
            {
                if (TryGetTimezoneAlias(sourceConfiguration.Timezone, out var alias))
                {
                    return TimeZoneInfo.FindSystemTimeZoneById(alias);
                }
            }
        }

        return TimeZoneInfo.Utc;
    }

    /// <summary>
    /// Maps Windows zone IDs to IANA names and back, so Eastern Standard Time and America/New_York
    /// each resolve to the other. A new dictionary is built on every call.
    /// </summary>
    private static bool TryGetTimezoneAlias(
        string timezoneId,
        out string alias
    ) =>
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Eastern Standard Time"] = "America/New_York",
            ["America/New_York"] = "Eastern Standard Time",
            ["AUS Eastern Standard Time"] = "Australia/Sydney",
            ["Australia/Sydney"] = "AUS Eastern Standard Time",
            ["GMT Standard Time"] = "Europe/London",
            ["Europe/London"] = "GMT Standard Time",
            ["Tokyo Standard Time"] = "Asia/Tokyo",
            ["Asia/Tokyo"] = "Tokyo Standard Time",
            ["Pacific Standard Time"] = "America/Los_Angeles",
            ["America/Los_Angeles"] = "Pacific Standard Time",
            ["UTC"] = "UTC",
        }.TryGetValue(timezoneId, out alias!);
}

public sealed class DataSourceConfiguration
{
    /// <summary>
    /// UTC is also the default for any entry created without a Timezone.
    /// </summary>
    public string Timezone { get; set; } = "UTC";
}

public sealed class BacktestConfiguration
{
    public decimal DefaultCash { get; set; } = 100000m;

    public decimal DefaultLeverage { get; set; } = 1.0m;

    public decimal CommissionPerTrade { get; set; } = 0m;

    public decimal SlippageBps { get; set; } = 0m;

    /// <summary>
    /// Stored as a time of day in UTC, defaulting to 22:00.
    /// </summary>
    public TimeSpan SwapTimeUtc { get; set; } = TimeSpan.FromHours(22);

    /// <summary>
    /// Defaults to 4096 entries.
    /// </summary>
    public int DefaultIndicatorHistoryDepth { get; set; } = 4096;
}

public sealed class ApiConfiguration
{
    /// <summary>
    /// By default the HTTP API listens on port 5100 bound to the loopback address only.
    /// </summary>
    public int HttpPort { get; set; } = 5100;

    public string BindAddress { get; set; } = "127.0.0.1";

    public ApiSecurityConfiguration? Security { get; set; } = new();

    public ApiDeviceAccessConfiguration? DeviceAccess { get; set; } = new();

    public bool ForwardLocalExecutionToWorker { get; set; } = false;

    public string? LocalExecutionWorkerName { get; set; }
}

public sealed class ApiSecurityConfiguration
{
    /// <summary>
    /// Defaults to the string development.
    /// </summary>
    public string? Mode { get; set; } = "development";

    public string? CertificatePath { get; set; }

    public string? CertificatePasswordFilePath { get; set; }

    public string? AccessTokenFilePath { get; set; }

    public List<string>? AllowedHosts { get; set; } = [];

    public List<string>? AllowedOrigins { get; set; } = [];
}

public sealed class ApiDeviceAccessConfiguration
{
    public bool Enabled { get; set; }

    public int Port { get; set; } = 5143;

    public string? BindAddress { get; set; } = "0.0.0.0";

    public string? CertificatePath { get; set; }

    public string? CertificatePasswordFilePath { get; set; }

    public List<string>? AllowedHosts { get; set; } = [];

    public string? ServerName { get; set; }
}
