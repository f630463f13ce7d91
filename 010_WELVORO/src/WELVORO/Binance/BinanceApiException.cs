using System;

namespace WELVORO.Binance;

/// <summary>Binance API error returned when a request fails.</summary>
public sealed class BinanceApiException : Exception
{
    public int Code { get; }
    public int HttpStatusCode { get; }

    /// <summary>When true, the outcome of the order is unknown.</summary>
    public bool IsIndeterminate { get; }

    /// <summary>The client order id of the order that triggered this exception.</summary>
    public string ClientOrderId { get; }

    /// <summary>
    /// Code and HttpStatusCode stay 0 when not supplied, and IsIndeterminate defaults to false, so
    /// callers must opt in to mark an order outcome unknown.
    /// </summary>
    public BinanceApiException(string message, int code = 0, int httpStatusCode = 0, Exception? inner = null,
        bool isIndeterminate = false, string? clientOrderId = null)
        : base(message, inner)
    {
        Code = code;
        HttpStatusCode = httpStatusCode;
        IsIndeterminate = isIndeterminate;
        ClientOrderId = clientOrderId;
    }
}
