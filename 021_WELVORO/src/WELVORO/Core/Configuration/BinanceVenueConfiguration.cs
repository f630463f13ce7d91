/*
 * Builds a Binance API configuration by merging caller-supplied connection settings over defaults.
 * FromConnectRequest copies the request into connection options and hands them to FromOptions.
 * FromOptions normalizes them, rejects other providers, resolves the base URL, and then derives
 * the profile from that URL. Keys, account currency and WebSocket URL are taken from the defaults
 * only when the resolved profile equals the defaults' profile.
 */
using WELVORO.Core.LiveBroker;

namespace WELVORO.Core.Configuration;

/// <summary>Builds effective Binance API settings from validated connection options.</summary>
public static class BinanceVenueConfiguration
{
    public static BinanceApiConfiguration FromConnectRequest(
        LiveBrokerConnectRequest request,
        BinanceApiConfiguration? defaults = null)
    {
        return FromOptions(new LiveVenueConnectionOptions
        {
            ProviderId = request.ProviderId,
            ProfileId = request.ProfileId,
            ApiKey = request.ApiKey,
            ApiSecret = request.ApiSecret,
            IsDemo = request.IsDemo,
            BaseUrl = request.BaseUrl,
            WebSocketUrl = request.WebSocketUrl,
            AccountCode = request.AccountCode
        }, defaults);
    }

    public static BinanceApiConfiguration FromOptions(
        LiveVenueConnectionOptions options,
        BinanceApiConfiguration? defaults = null)
    {
        var normalized = options.Normalize();
        if (normalized.ProviderId != TradingVenueIds.Binance)
            throw new ArgumentException("Expected Binance provider family.", nameof(options));

        defaults ??= new BinanceApiConfiguration();
        string defaultProfile = BinanceApiConfiguration.ProfileFromBaseUrl(defaults.ResolveBaseUrl());

        string? requestedProfile = normalized.ProfileId is null
            ? null
            : BinanceApiConfiguration.NormalizeProfile(normalized.ProfileId);
        bool profileChanged = requestedProfile is not null;
        // The default base URL is reused only when the demo flag is unchanged and no other profile
        // was requested. Otherwise BaseUrl stays null, so ResolveBaseUrl picks one.
        bool keepDefaultBaseUrl = normalized.IsDemo == defaults.IsDemo &&
            (!profileChanged || requestedProfile == defaultProfile);

        var configuration = new BinanceApiConfiguration
        {
            Profile = requestedProfile ?? defaults.Profile,
            IsDemo = normalized.IsDemo,
            BaseUrl = normalized.BaseUrl ?? (keepDefaultBaseUrl ? defaults.BaseUrl : null),
            AccountCurrency = normalized.AccountCode ?? defaults.AccountCurrency
        };

        configuration.BaseUrl = configuration.ResolveBaseUrl(normalized.IsDemo, null);
        // The profile is recomputed from the resolved URL so that it names the endpoint actually
        // used.
        configuration.Profile = BinanceApiConfiguration.ProfileFromBaseUrl(configuration.BaseUrl);

        // A requested profile must survive URL resolution. An explicit BaseUrl pointing at another
        // profile ends here.
        if (profileChanged && configuration.Profile != requestedProfile)
            throw new ArgumentException("Binance profile does not match the resolved base URL.", nameof(options));

        bool sameFamily = configuration.Profile == defaultProfile;
        // One non-blank key or secret makes both come from the request. A key is never paired with
        // a default secret.
        bool hasCredentials = !string.IsNullOrWhiteSpace(normalized.ApiKey) ||
            !string.IsNullOrWhiteSpace(normalized.ApiSecret);
        configuration.ApiKey = hasCredentials
            ? normalized.ApiKey
            : sameFamily ? defaults.ApiKey : null;
        configuration.ApiSecret = hasCredentials
            ? normalized.ApiSecret
            : sameFamily ? defaults.ApiSecret : null;
        // Without an account code, a change of profile uses USD for "us" and USDT for any other
        // profile.
        configuration.AccountCurrency = normalized.AccountCode
            ?? (sameFamily
                ? defaults.AccountCurrency
                : configuration.Profile == "us" ? "USD" : "USDT");
        configuration.WebSocketUrl = normalized.WebSocketUrl
            ?? (sameFamily ? defaults.WebSocketUrl : null);

        // The WebSocket URL is resolved last, with the final BaseUrl and Profile already set.
        configuration.WebSocketUrl = configuration.ResolveWebSocketUrl(normalized.IsDemo);

        return configuration;
    }
}
