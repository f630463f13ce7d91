using System;
using WELVORO.Core.Configuration;
namespace WELVORO.InteractiveBrokers;
/// <summary>IB Client Portal Gateway connection settings owned by the InteractiveBrokers boundary.</summary>
public sealed class InteractiveBrokersConfiguration
{
    private string connectionType = "";
    private string twsHost = "";
    /// <summary>
    /// These socket defaults matter only in TWS mode: IsValid passes them to IsValidSocket, and the
    /// factory passes them to ValidateSocket.
    /// </summary>
    private int twsPort = 7497;
    private int twsClientId = 1;
    private int twsConnectTimeoutSeconds = 15;
    private string twsApiAssemblyPath;
    /// <summary>
    /// Starts empty, so gateway mode stays invalid until BaseUrl is set to a non-blank value.
    /// </summary>
    private string baseUrl = string.Empty;
    private string webSocketUrl;
    /// <summary>
    /// Starts empty, so IsValid is false in either mode until an account code is set.
    /// </summary>
    private string accountCode = string.Empty;
    /// <summary>
    /// Paper trading unless turned off.
    /// </summary>
    private bool isDemo = true;
    /// <summary>
    /// Credentials start null, and IsValid never requires them.
    /// </summary>
    private string accessToken;
    private string sessionCookie;
    private string csrfToken;
    private bool allowInsecureTls;
    private bool confirmPaperStopOrderDisclosure;
    private bool confirmOrdersWithoutMarketData;
    /// <summary>
    /// Volatile, so a change written by one thread is seen by readers on other threads without a
    /// lock; the other fields have no such guarantee.
    /// </summary>
    private volatile bool resizeProtectionAfterOutsideTrade;
    private bool cryptoOnly;
    /// <summary>Gets or sets the selected IB connection mode.</summary>
    public string ConnectionType
    {
        get
        {
            return connectionType;
        }
        set
        {
            connectionType = value;
        }
    }
    /// <summary>Gets or sets the local TWS or IB Gateway endpoint host.</summary>
    public string TwsHost
    {
        get
        {
            return twsHost;
        }
        set
        {
            twsHost = value;
        }
    }
    /// <summary>Gets or sets the local TWS or IB Gateway endpoint port.</summary>
    public int TwsPort
    {
        get
        {
            return twsPort;
        }
        set
        {
            twsPort = value;
        }
    }
    /// <summary>Gets or sets the explicit IB TWS client identifier.</summary>
    public int TwsClientId
    {
        get
        {
            return twsClientId;
        }
        set
        {
            twsClientId = value;
        }
    }
    /// <summary>Gets or sets the local TWS or IB Gateway connect timeout in seconds.</summary>
    public int TwsConnectTimeoutSeconds
    {
        get
        {
            return twsConnectTimeoutSeconds;
        }
        set
        {
            twsConnectTimeoutSeconds = value;
        }
    }
    /// <summary>Gets or sets the explicit path to the IB TWS API assemblies.</summary>
    public string TwsApiAssemblyPath
    {
        get
        {
            return twsApiAssemblyPath;
        }
        set
        {
            twsApiAssemblyPath = value;
        }
    }
    /// <summary>Gets or sets the IB Client Portal Gateway API base URL.</summary>
    public string BaseUrl
    {
        get
        {
            return baseUrl;
        }
        set
        {
            baseUrl = value;
        }
    }
    /// <summary>Gets or sets the IB live WebSocket URL.</summary>
    public string WebSocketUrl
    {
        get
        {
            return webSocketUrl;
        }
        set
        {
            webSocketUrl = value;
        }
    }
    /// <summary>Gets or sets the selected IB account identifier.</summary>
    public string AccountCode
    {
        get
        {
            return accountCode;
        }
        set
        {
            accountCode = value;
        }
    }
    /// <summary>Gets or sets whether to use IB paper trading.</summary>
    public bool IsDemo
    {
        get
        {
            return isDemo;
        }
        set
        {
            isDemo = value;
        }
    }
    /// <summary>Gets or sets the IB CPAPI access token when configured by the user.</summary>
    public string AccessToken
    {
        get
        {
            return accessToken;
        }
        set
        {
            accessToken = value;
        }
    }
    /// <summary>Gets or sets the Client Portal session cookie value for gateways that require cookies.</summary>
    public string SessionCookie
    {
        get
        {
            return sessionCookie;
        }
        set
        {
            sessionCookie = value;
        }
    }
    /// <summary>Gets or sets the Client Portal CSRF token for gateways that require writable request tokens.</summary>
    public string CsrfToken
    {
        get
        {
            return csrfToken;
        }
        set
        {
            csrfToken = value;
        }
    }
    /// <summary>Gets or sets whether untrusted TLS certificates should be accepted.</summary>
    public bool AllowInsecureTls
    {
        get
        {
            return allowInsecureTls;
        }
        set
        {
            allowInsecureTls = value;
        }
    }
    /// <summary>Gets or sets whether the user has acknowledged the paper-trading stop-order disclosure.</summary>
    public bool ConfirmPaperStopOrderDisclosure
    {
        get
        {
            return confirmPaperStopOrderDisclosure;
        }
        set
        {
            confirmPaperStopOrderDisclosure = value;
        }
    }
    /// <summary>Gets or sets whether the user has confirmed that orders may be submitted without live market data.</summary>
    public bool ConfirmOrdersWithoutMarketData
    {
        get
        {
            return confirmOrdersWithoutMarketData;
        }
        set
        {
            confirmOrdersWithoutMarketData = value;
        }
    }
    /// <summary>Gets or sets whether protection orders are resized after a trade outside regular trading hours.</summary>
    public bool ResizeProtectionAfterOutsideTrade
    {
        get
        {
            return resizeProtectionAfterOutsideTrade;
        }
        set
        {
            resizeProtectionAfterOutsideTrade = value;
        }
    }
    /// <summary>Gets or sets whether this client trades crypto products only.</summary>
    public bool CryptoOnly
    {
        get
        {
            return cryptoOnly;
        }
        set
        {
            cryptoOnly = value;
        }
    }
    /// <summary>Gets the configuration-derived endpoint family included in historical future-position identities.</summary>
    public string HistoryEndpointIdentity
    {
        get
        {
            // The setters accept null, so BaseUrl in gateway mode and TwsHost in TWS mode must be
            // non-null before this is read.
            if (!InteractiveBrokersConnectionTypes.IsTws(ConnectionType))
            {
                // Trailing slashes are trimmed so "base/api/" and "base/api" give the same
                // identity.
                return BaseUrl.TrimEnd('/');
            }
            // The host is trimmed and lowercased, so " LocalHost " with port 7497 gives
            // ":localhost:7497". TwsClientId is left out, so clients on one host and port share an
            // identity.
            return $":{TwsHost.Trim().ToLowerInvariant()}:{TwsPort}";
        }
    }
    /// <summary>Gets whether the configuration is complete for the selected connection mode.</summary>
    public bool IsValid
    {
        get
        {
            // An account code is required first in both modes.
            if (string.IsNullOrWhiteSpace(AccountCode))
            {
                return false;
            }
            if (InteractiveBrokersConnectionTypes.IsTws(ConnectionType))
            {
                // Answers with a bool rather than going through ValidateSocket, which the factory
                // calls before building a TWS client.
                return InteractiveBrokersConnectionTypes.IsValidSocket(TwsHost, TwsPort, TwsClientId, TwsConnectTimeoutSeconds);
            }
            // Gateway mode needs only a non-blank BaseUrl; its format, the tokens and the cookie
            // are not checked here.
            return !string.IsNullOrWhiteSpace(BaseUrl);
        }
    }
}
