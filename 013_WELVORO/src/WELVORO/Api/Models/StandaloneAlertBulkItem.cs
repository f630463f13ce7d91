/*
 * Bundles one bulk alert item as init-only nullable strings; as a record, two items with equal
 * field values compare equal.
 */
namespace WELVORO.Api.Models;

public sealed record StandaloneAlertBulkItem
{
    public string? Symbol { get; init; }
    public string? Market { get; init; }
    public string? Timeframe { get; init; }
    public string? Status { get; init; }
    public string? AlertId { get; init; }
    public string? Error { get; init; }

    public string? ExistingAlertId { get; init; }
    public string? ExistingStatus { get; init; }
}
