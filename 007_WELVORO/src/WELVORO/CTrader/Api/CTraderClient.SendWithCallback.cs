/*
 * Checks whether a recorded sign-in requirement for an account still lacks its credential file,
 * and sends a new-order request, returning the execution event it yields. MatchesRequirement
 * rebuilds the expected file name from the requirement plus this client's ClientId and
 * ClientSecret, then checks the disk. SendWithCallbackAsync awaits RunAsync, logs, invokes the
 * caller's callback, sends, then logs the result.
 */
using System.IO;
using WELVORO.CTrader.Configuration;
using WELVORO.Core.LiveBroker;
using Microsoft.Extensions.Logging;
using OpenAPI.Net;

namespace WELVORO.CTrader.Api;

public sealed partial class CTraderClient : IDisposable
{

    #region Live API

    private bool MatchesRequirement(CTraderSignInRequirement requirement, long targetAccountId)
    {
        if (requirement.AccountId != targetAccountId)
        {
            return false;
        }

        // A requirement whose file name equals registryKey, ignoring case, is excluded outright.
        if (string.Equals(requirement.CredentialsFileName, registryKey, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // AccountId takes CredentialCacheAccountId, not requirement.AccountId, so the rebuilt name
        // follows the cached-credential account.
        var requirementConfiguration = new CTraderConfiguration
        {
            AccountId = requirement.CredentialCacheAccountId,
            CredentialCacheAccountId = requirement.CredentialCacheAccountId,
            CredentialProfileId = requirement.CredentialProfileId,
            ClientId = configuration.ClientId,
            ClientSecret = configuration.ClientSecret
        };

        // A stored name differing from the rebuilt one means no match.
        if (!string.Equals(requirement.CredentialsFileName, BuildCredentialFileName(requirementConfiguration),
                StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Matches only when the file is absent from the registry folder.
        return !File.Exists(Path.Combine(CTraderSignInRegistry.Folder, requirement.CredentialsFileName));
    }

    private async Task<ProtoOAExecutionEvent> SendWithCallbackAsync(
        long symbolId,
        ProtoOATradeSide side,
        long volume,
        string? label,
        string? comment,
        BrokerEntryProtection? entryProtection,
        Action onSent,
        CancellationToken cancellationToken)
    {
        await RunAsync(cancellationToken);
        logger?.LogWarning(Localization.StringTable.CachedString922(),
            configuration.AccountId, symbolId, side, volume,
            label ?? Localization.StringTable.LoadString367(),
            comment ?? Localization.StringTable.LoadString367(),
            entryProtection?.ToString() ?? Localization.StringTable.LoadString367());

        var request = BuildNewOrderRequest(configuration.AccountId, symbolId, side, volume, label, comment, entryProtection);

        // onSent runs once the request is built but before sending, so it has already run if
        // SendAsync fails.
        onSent();
        var execution = await SendAsync<ProtoOAExecutionEvent>(
            request,
            ProtoOAPayloadType.ProtoOaNewOrderReq,
            cancellationToken,
            5,
            1);

        // Order trade data wins; position trade data is used only when Order is null.
        var tradeData = execution.Order?.TradeData ?? execution.Position?.TradeData;
        var errorCode = string.IsNullOrWhiteSpace(execution.ErrorCode)
            ? Localization.StringTable.LoadString367()
            : execution.ErrorCode;

        logger?.LogWarning("CTrader order execution event. Account={AccountId}, ExecutionType={ExecutionType}, ErrorCode={ErrorCode}, OrderId={OrderId}, PositionId={PositionId}, Label={Label}, Comment={Comment}, Message={Message}",
            configuration.AccountId, execution.ExecutionType, errorCode, execution.Order?.OrderId, execution.Position?.PositionId,
            tradeData?.Label ?? Localization.StringTable.LoadString367(),
            tradeData?.Comment ?? Localization.StringTable.LoadString367(),
            FormatPayload(execution));

        return execution;
    }

    #endregion Live API
}
