/*
 * Describes one account, with its identity, brokerage details and a view-only flag. Every property
 * except Currency must be set when the object is created.
 */
using System.Text.Json.Serialization;

namespace WELVORO.BrokerManager.Models;

public sealed class CqgManagerAccountStatus
{
    public required int AccountId { get; init; }
    public required string AccountCode { get; init; }
    public required string AccountName { get; init; }
    public required uint BrokerageId { get; init; }
    public required string BrokerageName { get; init; }
    public required string BrokerageType { get; init; }
    public required bool IsViewOnly { get; init; }
    
    /// <summary>
    /// Currency is not required, so it can stay null. Never keeps the key in JSON even then,
    /// overriding any ignore-when-null setting.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public string Currency { get; init; }
}
