using System.Text.Json.Serialization;

namespace WELVORO.CTrader;

[JsonSerializable(typeof(WELVORO.CTrader.Models.AccountDownloadState))]
[JsonSerializable(typeof(WELVORO.CTrader.Models.DownloadProgress))]
[JsonSerializable(typeof(System.Collections.Generic.List<WELVORO.CTrader.Models.SwapInfo>))]
[JsonSerializable(typeof(System.Collections.Generic.List<WELVORO.CTrader.Models.ScheduleInfo>))]
[JsonSourceGenerationOptions(WriteIndented = true)]
public partial class CTraderJsonSerializerContext : JsonSerializerContext;
