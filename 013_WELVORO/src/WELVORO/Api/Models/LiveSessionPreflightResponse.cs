/*
 * Preflight result that pairs the start request with its accounts, instruments and errors; the
 * approval token, expiry and route checks may be null.
 */
namespace WELVORO.Api.Models;

public sealed record LiveSessionPreflightResponse(
    string? LiveConfirmationUserId,
    LiveSessionStartRequest Request,
    IReadOnlyList<LiveExecutionAccountDto> ExecutionAccounts,
    IReadOnlyList<LiveSessionInstrumentDto> Instruments,
    string? ApprovalToken,
    DateTime? ExpiresAtUtc,
    IReadOnlyList<string> Errors,
    IReadOnlyList<LiveSymbolRouteCheckDto>? RouteChecks = null);
