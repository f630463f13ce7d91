using System.Text.Json.Serialization;

namespace WELVORO.Core.Models;

/// <summary>
/// The string converter writes member names to JSON, so renaming a member changes the JSON text,
/// while reordering does not.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum AssetClass
{
    Equity,
    Forex,
    CFD,
    Crypto,
    Future,
    Option,
    Index,
    Commodities,
    Derivatives
}

/// <summary>
/// This type has no converter attribute, so its JSON form depends on the serializer options in use.
/// </summary>
public enum FillStyle
{
    Standard,
    CTrader
}

public enum FillStyleSource
{
    Default,
    Request,
    Code
}

public enum AlgorithmDispatchMode
{
    GroupedDataSlice,
    SequentialOnBar,
    /// <summary>Each instrument's bars go to the algorithm on their own (the mode a cTrader comparison requires).</summary>
    PerInstrument
}

/// <summary>
/// Controls how OCO children are represented when a parent entry fills.
/// </summary>
public enum EntryProtectionMode
{
    /// <summary>No default protective exits are attached.</summary>
    ExplicitlyUnprotected = 1,
    /// <summary>Child orders use one absolute price for every entry fill.</summary>
    AbsolutePrices = 2,
    /// <summary>Child trigger distances are calculated from the actual entry fill price.</summary>
    FillRelativeDistances = 3,
}

/// <summary>
/// The two directions have explicit values 0 and 1, so DirectBaseToQuote is the default.
/// </summary>
public enum CurrencyConversionDirection
{
    DirectBaseToQuote = 0,
    InverseQuoteToBase = 1,
}

public enum InstrumentSource
{
    Form,
    Declared,
    AddedDuringRun,
    /// <summary>Declared by the algorithm itself (its GetRequiredInstruments).</summary>
    Algorithm
}

/// <summary>
/// Unknown is 0 and the default, so bars whose volume kind is never set read as Unknown rather than
/// as a tick count.
/// </summary>
public enum BarVolumeKind
{
    Unknown,
    TickCount,
    TradedQuantity
}
