using System.Text.Json.Nodes;
using WELVORO.Core.Configuration;

namespace WELVORO.Api.Services;

/// <summary>
/// The Rithmic routes of the API. The configuration is resolved and saved through the Rithmic
/// credential store in the data folder. The session lanes (login, accounts, orders) run through the
/// broker manager, whose Rithmic lanes are retired, so after the enabled and credential checks they
/// answer unavailable.
/// </summary>
public static class RithmicApiService
{
    private const string UnavailableMessage = "Rithmic sessions are not available: the broker manager's Rithmic lanes are retired.";
    private static RithmicApiConfiguration _configuration = new();
    private static string _dataFolder = string.Empty;

    /// <summary>Takes the API's settings: the Rithmic section and the data folder its store lives in.</summary>
    public static void Configure(WelvoroConfiguration configuration)
    {
        _configuration = configuration.Rithmic ?? new RithmicApiConfiguration();
        _dataFolder = configuration.DataFolder ?? AppContext.BaseDirectory;
    }

    public static Task<object> GetStatusAsync() => Task.FromResult(Status());

    /// <summary>
    /// Saves the uri, system name, user and password that the payload names over the stored ones;
    /// a field the payload leaves out keeps its stored value.
    /// </summary>
    public static Task<object> UpdateConfigurationAsync(JsonObject payload)
    {
        var path = _configuration.ResolveCredentialStorePath(_dataFolder);
        var stored = RithmicCredentialStore.Load(path) ?? new RithmicStoredCredentials();
        var uri = Text(payload, "uri");
        if (uri != null)
        {
            try { _configuration.ValidateServerUri(uri); }
            catch (InvalidOperationException ex) { throw new RithmicApiException(400, "rithmic_invalid_uri", ex.Message); }
        }

        RithmicCredentialStore.Save(path, stored with
        {
            Uri = uri ?? stored.Uri,
            SystemName = Text(payload, "systemName") ?? stored.SystemName,
            User = Text(payload, "user") ?? stored.User,
            Password = Text(payload, "password") ?? stored.Password
        });
        return Task.FromResult(Status());
    }

    public static Task<object> LoginAsync(JsonObject? payload) => Session<object>();
    public static Task<object> GetAccountsAsync() => Session<object>();
    public static Task<object> ReLoginAsync() => Session<object>();
    public static Task<object> LogoutAsync() => Session<object>();
    public static Task<object> SubmitOrderAsync(JsonObject payload) => Session<object>();
    public static Task<object?> GetAccountAsync(string selectionId) => Session<object?>();
    public static Task<object> ProbeConnectivityAsync(string selectionId, JsonObject? payload) => Session<object>();
    public static Task<object> GetOrderStatusAsync() => Session<object>();

    /// <summary>Ready only when the venue is enabled, the credentials are complete and a session lane is open, which none is.</summary>
    public static Task<object> GetExecutionReadinessAsync()
    {
        var credentials = Resolve();
        string reason = !_configuration.Enabled ? RithmicApiConfiguration.DisabledMessage
            : !(credentials.HasUser && credentials.HasPassword) ? RithmicApiConfiguration.CredentialsMissingMessage
            : UnavailableMessage;
        return Task.FromResult<object>(new { ready = false, enabled = _configuration.Enabled, credentialsConfigured = credentials.HasUser && credentials.HasPassword, reason });
    }

    private static object Status()
    {
        var credentials = Resolve();
        return new
        {
            enabled = _configuration.Enabled,
            uri = credentials.Uri,
            systemName = credentials.SystemName,
            user = credentials.User,
            hasPassword = credentials.HasPassword,
            userSource = credentials.UserSource.ToString(),
            passwordSource = credentials.PasswordSource.ToString()
        };
    }

    private static RithmicResolvedCredentials Resolve()
    {
        try { return RithmicCredentialResolver.Resolve(_configuration, _dataFolder); }
        catch (InvalidOperationException ex) { throw new RithmicApiException(400, "rithmic_invalid_configuration", ex.Message); }
    }

    private static Task<T> Session<T>()
    {
        if (!_configuration.Enabled)
            throw new RithmicApiException(409, "rithmic_disabled", RithmicApiConfiguration.DisabledMessage);
        var credentials = Resolve();
        if (!credentials.HasUser || !credentials.HasPassword)
            throw new RithmicApiException(400, "rithmic_credentials_missing", RithmicApiConfiguration.CredentialsMissingMessage);
        throw new RithmicApiException(503, "rithmic_systems_unavailable", UnavailableMessage);
    }

    private static string? Text(JsonObject payload, string name) =>
        payload[name] is JsonValue value && value.TryGetValue(out string? text) && !string.IsNullOrWhiteSpace(text) ? text.Trim() : null;
}
