/*
 * Immutable record pairing a client order id with an optional native id.
 */
namespace Trading;

internal sealed record OrderReference(
    string ClientOrderId,
    long Conid,
    string Kind,
    long? NativeOrderId,
    long CreatedUtcTicks);
