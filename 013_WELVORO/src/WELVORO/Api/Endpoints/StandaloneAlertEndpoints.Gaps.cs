/*
 * Helpers for the standalone alert endpoints: turning a service result into an HTTP answer,
 * deriving an alert's chart source from a live venue connection, and holding the reply texts.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Services.Notifications;
using WELVORO.Core.LiveBroker;

namespace WELVORO.Api.Endpoints;

public static partial class StandaloneAlertEndpoints
{
    /// <summary>A failed operation answers its status code and error; a successful one what the mapping makes of its value.</summary>
    private static IResult ToResult<T>(StandaloneAlertResult<T> result, Func<T, IResult> onSuccess) =>
        result.Error is null
            ? onSuccess(result.Value!)
            : Results.Json(new ErrorResponse { Error = result.Error }, statusCode: result.StatusCode);

    /// <summary>
    /// A provider id equal to the cTrader venue id gives CTrader, one equal to the Massive
    /// source-type string gives Massive, and anything else gives Provider. Both comparisons are
    /// exact and case-sensitive, and the connection's identity fields are copied over unchanged.
    /// </summary>
    private static StandaloneAlertChartSource StandaloneAlertChartSourceOf(LiveVenueConnectionOptions options) => new()
    {
        SourceType = options.ProviderId == TradingVenueIds.CTrader ? AlertChartSourceTypes.CTrader : options.ProviderId == AlertChartSourceTypes.Massive ? AlertChartSourceTypes.Massive : AlertChartSourceTypes.Provider,
        ProviderId = options.ProviderId,
        AccountId = options.AccountId,
        AccountCode = options.AccountCode,
        IsDemo = options.IsDemo,
    };

    /// <summary>The group's reply messages.</summary>
    private static class Resources
    {
        public const string AlertNotFound = "Alert not found.";
        public const string AlertDeliveryArtifactNotFound = "No chart was captured for this alert delivery.";
        public const string AlertDefinitionRequired = "An alert definition is required.";
        /// <summary>
        /// Ends in a slash, so an alert id can follow directly.
        /// </summary>
        public const string ApiPrefixAlertsK = "/api/alerts/";
    }
}
