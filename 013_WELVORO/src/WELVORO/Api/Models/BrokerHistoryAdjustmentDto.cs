namespace WELVORO.Api.Models;

/// <summary>A balance adjustment in a broker's history; no caller reads a member of it.</summary>
public sealed class BrokerHistoryAdjustmentDto;
