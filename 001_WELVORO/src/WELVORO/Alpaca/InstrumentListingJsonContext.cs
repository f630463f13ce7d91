using System.Text.Json.Serialization;

namespace WELVORO.Alpaca;

[JsonSerializable(typeof(AlpacaInstrumentListing[]))]
internal sealed partial class InstrumentListingJsonContext : JsonSerializerContext;
