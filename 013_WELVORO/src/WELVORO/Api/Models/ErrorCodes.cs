/*
 * Holds the error-code strings as constants, with no logic. Because they are const, their values
 * are built into the code that uses them, so changing a value means rebuilding that code as well.
 * The names are sorted alphabetically.
 */
namespace WELVORO.Api.Models;

/// <summary>The machine-readable codes of <see cref="ErrorResponse.ErrorCode"/>.</summary>
public static class ErrorCodes
{
    /// <summary>
    /// Every value is the constant's name in lowercase, with underscores between words:
    /// FactorRiskRunInvalidName becomes "factor_risk_run_invalid_name". New codes follow the same
    /// pattern.
    /// </summary>
    public const string BadRequest = "bad_request";
    public const string DataMissing = "data_missing";
    public const string DataUnavailable = "data_unavailable";
    /// <summary>
    /// The factor codes separate data, run and set errors, and each area has its own not-found
    /// code.
    /// </summary>
    public const string FactorDataNotFound = "factor_data_not_found";
    public const string FactorRiskRunInvalidName = "factor_risk_run_invalid_name";
    public const string FactorRiskRunInvalidRequest = "factor_risk_run_invalid_request";
    public const string FactorRiskRunNotFound = "factor_risk_run_not_found";
    public const string FactorRiskRunUnavailable = "factor_risk_run_unavailable";
    public const string FactorSetInvalid = "factor_set_invalid";
    public const string FactorSetNotFound = "factor_set_not_found";
    /// <summary>
    /// InvalidArgument, InvalidBody, InvalidParameters and InvalidRequest are distinct values, so
    /// code that checks for one of them does not match the others.
    /// </summary>
    public const string InvalidArgument = "invalid_argument";
    public const string InvalidBody = "invalid_body";
    public const string InvalidParameters = "invalid_parameters";
    public const string InvalidRequest = "invalid_request";
    public const string InvalidResearchQuery = "invalid_research_query";
    public const string LiquidityMarketData = "liquidity_market_data";
    public const string LiquidityRequestTooLarge = "liquidity_request_too_large";
    /// <summary>
    /// The relay codes cover local relay connect and host start, the relay monitor and relay
    /// settings updates.
    /// </summary>
    public const string LocalRelayConnectRejected = "local_relay_connect_rejected";
    public const string LocalRelayHostStartFailed = "local_relay_host_start_failed";
    public const string RelayMonitorUnavailable = "relay_monitor_unavailable";
    public const string RelaySettingsUpdateFailed = "relay_settings_update_failed";
    /// <summary>
    /// The research codes cover quarantined artifacts, missing candidates, runs and summaries, a
    /// required frontier and general unavailability.
    /// </summary>
    public const string ResearchArtifactQuarantined = "research_artifact_quarantined";
    public const string ResearchCandidateNotFound = "research_candidate_not_found";
    public const string ResearchFrontierRequired = "research_frontier_required";
    public const string ResearchRunNotFound = "research_run_not_found";
    public const string ResearchRunSummaryIncomplete = "research_run_summary_incomplete";
    public const string ResearchRunSummaryNotFound = "research_run_summary_not_found";
    public const string ResearchUnavailable = "research_unavailable";
    /// <summary>
    /// ResourceNotFound is a general code, apart from the area-specific not-found codes above.
    /// </summary>
    public const string ResourceNotFound = "resource_not_found";
    public const string ScreenerConfigInvalid = "screener_config_invalid";
    public const string ServiceUnavailable = "service_unavailable";
    public const string ValidationFailed = "validation_failed";
}
