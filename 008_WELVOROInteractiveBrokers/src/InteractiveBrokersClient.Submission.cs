namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient
{
    private sealed partial class ExecutionRequest
    {
        public InteractiveBrokersClient Client = null!;
        public CancellationToken CancelToken;
        public long SymbolId;
        public long Volume;
        public ProtoOATradeSide TradeSide;
        public string? ClientOrderId;
        public bool? EnableExtendedHours;
        public string? Label;
        public string? Comment;
    }

    /// <summary>
    /// Sends a market order through ExecutionRequest; the client order id is generated when the
    /// order is placed.
    /// </summary>
    private Task<ProtoOAExecutionEvent> SubmitOrderCoreAsync(ProtoOATradeSide side, long volume, long symbolId, string? clientOrderId,
        string? label, string? comment, Action onPlaced, bool isMarket, CancellationToken cancellationToken, bool? enableExtendedHours) =>
        new ExecutionRequest
        {
            Client = this,
            CancelToken = cancellationToken,
            SymbolId = symbolId,
            Volume = volume,
            TradeSide = side,
            EnableExtendedHours = enableExtendedHours,
            Label = label,
            Comment = comment
        }.ExecuteAsync(onPlaced);

    /// <summary>
    /// Sends an order of the given type through OrderSubmissionRequest, with the time in force when
    /// one is given.
    /// </summary>
    private Task<ProtoOAExecutionEvent> SubmitOrderCoreAsync(ProtoOAOrderType orderType, ProtoOATradeSide side, long volume, long symbolId,
        string? clientOrderId, double? limitPrice, double? stopPrice, string? label, string? comment, Action onPlaced, bool isMarket,
        CancellationToken cancellationToken, bool? enableExtendedHours, string? timeInForce = null) =>
        new OrderSubmissionRequest
        {
            Client = this,
            CancelToken = cancellationToken,
            OrderType = orderType,
            LimitPrice = limitPrice,
            StopPrice = stopPrice,
            SymbolId = symbolId,
            Volume = volume,
            EnableExtendedHours = enableExtendedHours,
            Side = side,
            Label = label,
            Comment = comment,
            TimeInForce = timeInForce
        }.ExecuteAsync(onPlaced);

    /// <summary>
    /// The execution of a placed order: its fills once the gateway reports them, otherwise an
    /// accepted event.
    /// </summary>
    private Task<ProtoOAExecutionEvent> SubmitOrderAsync(long orderId, PositionSnapshot contract, ProtoOATradeSide side, string? label,
        string? comment, CancellationToken cancellationToken) =>
        AwaitOrderExecutionAsync(orderId, contract, cancellationToken);
}
