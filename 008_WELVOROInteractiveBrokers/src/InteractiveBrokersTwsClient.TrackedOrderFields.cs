namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersTwsClient
{
    private sealed partial record TrackedOrder(
        long Id,
        int NativeId,
        long Conid,
        string SecurityType,
        string Account,
        int ClientId,
        long PermId,
        string Reference,
        string Side,
        decimal Quantity,
        string Type,
        string Tif,
        double? Limit,
        double? Stop,
        string Status,
        decimal Filled,
        decimal AverageFillPrice,
        long Updated,
        int ParentId = 0,
        string OcaGroup = "",
        int OcaType = 0,
        bool Transmit = true,
        bool OutsideRth = false,
        long ObservedAt = 0L);
}
