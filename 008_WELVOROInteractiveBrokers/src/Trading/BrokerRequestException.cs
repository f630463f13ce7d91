namespace Trading;

/// <summary>
/// Thrown before sending when an order id is not above the highest one this session already sent.
/// </summary>
internal sealed class BrokerRequestException(int orderId, int highestOrderId)
    : InvalidOperationException($"Interactive Brokers order id {orderId} is not above the highest id already sent ({highestOrderId}).");
