using Orders;
using System.Collections.Generic;using System.Text;using System.IO;using System.Text.Json;using System.Globalization;using System.Linq;using System.Collections.Concurrent;using System.Threading;using System.Threading.Tasks;using System;using System.Net;using System.Net.WebSockets;using System.Text.Json.Serialization;using Microsoft.Extensions.Logging;using System.Net.Http;using System.Runtime.CompilerServices;using System.IO.Compression;using System.Net.Security;namespace Orders{/// <summary>
/// Status snapshot for one broker order. Carries broker-side
/// identifiers, opposite-leg linkage (replace pair), bracket parent /
/// legs, limit/stop prices, and the original broker vocabulary
/// alongside the normalized enums.
/// </summary>
internal sealed record class OrderSnapshot(
    string AlpacaOrderId,
    string Symbol,
    decimal Quantity,
    decimal FilledQuantity,
    ProtoOATradeSide Side,
    ProtoOAOrderType OrderType,
    ProtoOAOrderStatus OrderStatus,
    decimal? LimitPrice,
    decimal? StopPrice,
    decimal? FilledAveragePrice,
    DateTime SubmittedAtUtc,
    DateTime UpdatedAtUtc,
    DateTime? FilledAtUtc,
    string? ClientOrderId,
    bool IsPartiallyFilled = false,
    string? ReplacesAlpacaOrderId = null,
    string? ReplacedByAlpacaOrderId = null,
    string? OrderClass = null,
    string? ParentAlpacaOrderId = null,
    IReadOnlyList<OrderSnapshot>? Legs = null,
    string? RawStatus = null,
    string? RawOrderType = null,
    bool IsPreservedUnobservedSnapshot = false);
}
