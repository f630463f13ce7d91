/*
 * Holds one logged change to a symbol's property override: its UTC time, action text, market and
 * symbol, changed field names, and the override before and after.
 */
using System;

namespace WELVORO.Core.Models;

public sealed record InstrumentOverrideHistoryEntry
{
    public DateTime TimestampUtc { get; init; }

    public string Action { get; init; } = string.Empty;

    public bool IsCustom { get; init; }

    public string Market { get; init; } = string.Empty;

    public string Symbol { get; init; } = string.Empty;

    /// <summary>Названия полей конфига, которые реально изменились.</summary>
    public string[] ChangedFields { get; init; } = [];

    /// <summary>
    /// Before and After are both nullable, so an entry can carry one snapshot or neither.
    /// </summary>
    public SymbolPropertiesOverride? Before { get; init; }

    public SymbolPropertiesOverride? After { get; init; }
}
