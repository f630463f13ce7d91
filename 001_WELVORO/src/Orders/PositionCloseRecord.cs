namespace Orders
{
    // Simple DTO to track a broker position that may need resizing or removal
    internal sealed record PositionCloseRecord(
        long EntryOrderId,
        decimal RemainingVolumeBeforeClose,
        decimal AllocatedCloseVolume,
        decimal? StopLoss,
        decimal? TakeProfit,
        bool ResizeAfterOutsideTrade
    );

}
