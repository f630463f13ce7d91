/*
 * Holds fixed cTrader Open API connection settings: demo and live host names, two port numbers,
 * the authorization and token URLs, and the connection and request timeouts.
 */
namespace WELVORO.CTrader.Api;

public static class ApiInfo
{
    public const string DemoHost = "demo.ctraderapi.com";
    public const string LiveHost = "live.ctraderapi.com";
    public const int Port = 5035;
    public const int JsonPort = 5036;
    public const string AuthUrl = "https://openapi.ctrader.com/apps/auth";
    public const string TokenUrl = "https://openapi.ctrader.com/apps/token";
    /// <summary>
    /// These are static readonly because TimeSpan values cannot be compile-time constants.
    /// </summary>
    public static readonly TimeSpan ConnectionTimeout = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(120);
}
