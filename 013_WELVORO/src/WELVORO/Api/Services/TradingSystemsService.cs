/*
 * Holds JSON options with web defaults (camel-case, case-insensitive property names) for
 * deserializing snapshots.
 */
using System.Text.Json;

namespace WELVORO.Api.Services;

public sealed partial class TradingSystemsService
{
    private static readonly JsonSerializerOptions SnapshotDeserializeOptions = new(JsonSerializerDefaults.Web);
}
