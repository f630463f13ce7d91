/*
 * Models a trading order as an immutable record whose state changes return new copies instead of
 * altering the original. Orders are built through the Market, Limit, Stop and StopLimit factories.
 * Each factory checks the quantity and the optional expiration, takes an id from a static counter
 * shared by all orders through RunEntityIdScope.AllocateNext, and passes the result to
 * OrderLifecycleValidator.Validate. Submit, Trigger, PartialFill, Fill, Cancel, Reject and Expire
 * each copy the record with `with`, change the status and its timestamp, and validate the copy
 * again. JSON deserialization runs the same validator through IJsonOnDeserialized, so loaded
 * orders get the same check as orders built in code.
 */
using System.Text.Json.Serialization;

namespace WELVORO.Core.Models;

/// <summary>
/// Represents a trading order  immutable record type for order lifecycle tracking.
/// </summary>
public sealed record Order : IJsonOnDeserialized
{
    /// <summary>
    /// Counter shared by every Order in the process; AllocateId passes it by reference to
    /// RunEntityIdScope.AllocateNext, which derives each new id from it.
    /// </summary>
    private static long _nextId;
    /// <summary>
    /// Allocates the next run-local entity id.
    /// </summary>
    internal static long AllocateId() => RunEntityIdScope.AllocateNext(ref _nextId);

    /// <summary>
    /// Set only by the factories through AllocateId; copies made with `with` in the lifecycle
    /// methods keep the same Id, so every version of one order shares it.
    /// </summary>
    public long Id { get; init; }
    public required Symbol Symbol { get; init; }
    public required decimal Quantity { get; init; }
    public required OrderDirection Direction { get; init; }
    public required OrderType Type { get; init; }
    /// <summary>
    /// No factory sets this, so a new order holds the enum's default value until Submit or another
    /// lifecycle method replaces it.
    /// </summary>
    public OrderStatus Status { get; init; }
    public decimal? LimitPrice { get; init; }
    public decimal? StopPrice { get; init; }
    public required DateTime SubmittedTime { get; init; }
    public decimal? FillPrice { get; init; }
    public ExecutionQuoteAudit? ExecutionQuote { get; init; }
    /// <summary>
    /// Accumulates across PartialFill calls and is set to Quantity by Fill; RemainingQuantity and
    /// Value are derived from it.
    /// </summary>
    public decimal FilledQuantity { get; init; }
    /// <summary>
    /// Set only once the order is fully filled, while LastFillTime changes on every fill, partial
    /// or full.
    /// </summary>
    public DateTime? FilledTime { get; init; }
    public DateTime? LastFillTime { get; init; }
    public DateTime? TriggeredTime { get; init; }
    public DateTime? ExpirationTime { get; init; }
    public DateTime? ExpiredTime { get; init; }
    /// <summary>
    /// Reject also writes here, storing the rejection time.
    /// </summary>
    public DateTime? CancelledTime { get; init; }
    public string? RejectReason { get; init; }
    public string? Tag { get; init; }
    public OrderIntent Intent { get; init; }
    public OrderSubmissionSource SubmissionSource { get; init; }
    public long? TargetPositionId { get; init; }
    public string? Label { get; init; }
    public bool? EnableExtendedHours { get; init; }
    public string? TimeInForce { get; init; }
    public bool DoNotReduce { get; init; }
    public bool DoNotIncrease { get; init; }
    public EntryProtection? EntryProtection { get; init; }

    /// <summary>
    /// Marks the order as a roll leg. The flag is serialized only when true so default orders
    /// continue to deserialize as ordinary non-roll orders.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool IsRollLeg { get; init; }

    /// <summary>
    /// Factory method for market orders.
    /// </summary>
    public static Order Market(
        Symbol symbol,
        decimal quantity,
        OrderDirection direction,
        DateTime submittedTime,
        OrderIntent intent = OrderIntent.Entry,
        long? targetPositionId = null,
        string? label = null,
        bool? enableExtendedHours = null,
        DateTime? expirationTime = null,
        EntryProtection? entryProtection = null,
        OrderSubmissionSource submissionSource = OrderSubmissionSource.Algorithm)
    {
        // Both checks run before AllocateId, so bad input throws without consuming an id; each
        // factory repeats this order of steps.
        ValidatePositive(quantity);
        ValidateTimes(submittedTime, expirationTime);
        var order = new Order
        {
            Id = AllocateId(),
            Symbol = symbol,
            Quantity = quantity,
            Direction = direction,
            Type = OrderType.Market,
            SubmittedTime = submittedTime,
            Intent = intent,
            TargetPositionId = targetPositionId,
            Label = label,
            EnableExtendedHours = enableExtendedHours,
            ExpirationTime = expirationTime,
            EntryProtection = entryProtection,
            SubmissionSource = submissionSource
        };
        // Status keeps its default here; the assembled order is validated before the caller
        // receives it.
        OrderLifecycleValidator.Validate(order);
        return order;
    }

    /// <summary>
    /// Factory method for limit orders.
    /// </summary>
    public static Order Limit(
        Symbol symbol,
        decimal quantity,
        OrderDirection direction,
        decimal limitPrice,
        DateTime submittedTime,
        OrderIntent intent = OrderIntent.Entry,
        long? targetPositionId = null,
        string? label = null,
        bool? enableExtendedHours = null,
        DateTime? expirationTime = null,
        EntryProtection? entryProtection = null,
        OrderSubmissionSource submissionSource = OrderSubmissionSource.Algorithm)
    {
        ValidatePositive(quantity);
        ValidateTimes(submittedTime, expirationTime);
        // Only LimitPrice is set, so StopPrice stays null and ToString omits the stop segment.
        var order = new Order
        {
            Id = AllocateId(),
            Symbol = symbol,
            Quantity = quantity,
            Direction = direction,
            Type = OrderType.Limit,
            LimitPrice = limitPrice,
            SubmittedTime = submittedTime,
            Intent = intent,
            TargetPositionId = targetPositionId,
            Label = label,
            EnableExtendedHours = enableExtendedHours,
            ExpirationTime = expirationTime,
            EntryProtection = entryProtection,
            SubmissionSource = submissionSource
        };
        OrderLifecycleValidator.Validate(order);
        return order;
    }

    /// <summary>
    /// Factory method for stop orders.
    /// </summary>
    public static Order Stop(
        Symbol symbol,
        decimal quantity,
        OrderDirection direction,
        decimal stopPrice,
        DateTime submittedTime,
        OrderIntent intent = OrderIntent.Entry,
        long? targetPositionId = null,
        string? label = null,
        bool? enableExtendedHours = null,
        DateTime? expirationTime = null,
        EntryProtection? entryProtection = null,
        OrderSubmissionSource submissionSource = OrderSubmissionSource.Algorithm)
    {
        ValidatePositive(quantity);
        ValidateTimes(submittedTime, expirationTime);
        // Only StopPrice is set; this is the one type whose Trigger call moves the order to
        // Triggered.
        var order = new Order
        {
            Id = AllocateId(),
            Symbol = symbol,
            Quantity = quantity,
            Direction = direction,
            Type = OrderType.Stop,
            StopPrice = stopPrice,
            SubmittedTime = submittedTime,
            Intent = intent,
            TargetPositionId = targetPositionId,
            Label = label,
            EnableExtendedHours = enableExtendedHours,
            ExpirationTime = expirationTime,
            EntryProtection = entryProtection,
            SubmissionSource = submissionSource
        };
        OrderLifecycleValidator.Validate(order);
        return order;
    }

    /// <summary>
    /// Factory method for stop-limit orders.
    /// </summary>
    public static Order StopLimit(
        Symbol symbol,
        decimal quantity,
        OrderDirection direction,
        decimal stopPrice,
        decimal limitPrice,
        DateTime submittedTime,
        OrderIntent intent = OrderIntent.Entry,
        long? targetPositionId = null,
        string? label = null,
        bool? enableExtendedHours = null,
        DateTime? expirationTime = null,
        EntryProtection? entryProtection = null,
        OrderSubmissionSource submissionSource = OrderSubmissionSource.Algorithm)
    {
        ValidatePositive(quantity);
        ValidateTimes(submittedTime, expirationTime);
        // Sets both prices; Trigger returns this type unchanged instead of marking it Triggered.
        var order = new Order
        {
            Id = AllocateId(),
            Symbol = symbol,
            Quantity = quantity,
            Direction = direction,
            Type = OrderType.StopLimit,
            LimitPrice = limitPrice,
            StopPrice = stopPrice,
            SubmittedTime = submittedTime,
            Intent = intent,
            TargetPositionId = targetPositionId,
            Label = label,
            EnableExtendedHours = enableExtendedHours,
            ExpirationTime = expirationTime,
            EntryProtection = entryProtection,
            SubmissionSource = submissionSource
        };
        OrderLifecycleValidator.Validate(order);
        return order;
    }

    /// <summary>
    /// Rejects zero and negative quantities, such as 0 or -5, with an ArgumentException naming the
    /// quantity parameter.
    /// </summary>
    private static void ValidatePositive(decimal quantity)
    {
        if (quantity <= 0) throw new ArgumentException(AhaEncoding.Aha(3696, 2, 0x64b59635, 0xb43787b7, 0x9af025d1, 0xf0212bd9, 27), nameof(quantity));
    }

    private static void ValidateTimes(DateTime submittedTime, DateTime? expirationTime)
    {
        // An order without an expiration has nothing further to check.
        if (expirationTime is null)
        {
            return;
        }

        // Only the expiration's Kind is checked; submittedTime's Kind is not examined here.
        if (expirationTime.Value.Kind != DateTimeKind.Utc)
        {
            throw new ArgumentException(AhaEncoding.Aha(3688, 2, 0x6c86f6ab, 0x168c6ee0, 0xdfa4036a, 0x67174a14, 30), nameof(expirationTime));
        }

        // The expiration must come strictly after submission, so an equal time throws the same
        // message as a non-UTC value.
        if (expirationTime.Value <= submittedTime)
        {
            throw new ArgumentException(AhaEncoding.Aha(3688, 2, 0x6c86f6ab, 0x168c6ee0, 0xdfa4036a, 0x67174a14, 30), nameof(expirationTime));
        }
    }

    /// <summary>True if this is a buy order.</summary>
    public bool IsBuy => Direction == OrderDirection.Buy;

    /// <summary>Signed quantity: positive for buy, negative for sell.</summary>
    public decimal SignedQuantity => Direction == OrderDirection.Buy ? Quantity : -Quantity;

    /// <summary>Remaining quantity to be filled.</summary>
    public decimal RemainingQuantity => Quantity - FilledQuantity;

    /// <summary>
    /// Filled quantity times the fill price, or <c>null</c> when there is no fill price.
    /// </summary>
    public decimal? Value => FillPrice.HasValue
        ? FilledQuantity * FillPrice.Value : null;

    /// <summary>Returns a filled copy of this order.</summary>
    public Order Fill(decimal fillPrice, DateTime fillTime)
    {
        // Marks the whole Quantity as filled and replaces FillPrice with this price rather than
        // blending it with earlier partial fills as PartialFill does; FilledTime and LastFillTime
        // both take fillTime.
        var order = this with
        {
            Status = OrderStatus.Filled,
            FillPrice = fillPrice,
            FilledQuantity = Quantity,
            FilledTime = fillTime,
            LastFillTime = fillTime
        };
        OrderLifecycleValidator.Validate(order);
        return order;
    }

    /// <summary>Returns a partially filled copy of this order.</summary>
    public Order PartialFill(decimal fillPrice, decimal quantity, DateTime fillTime)
    {
        // Example: Quantity 200, 100 already filled at 10, new fill of 50 at 13 gives 150 filled
        // at (1000 + 650) / 150 = 11, with status PartiallyFilled.
        var newFilledQuantity = FilledQuantity + quantity;
        // On the first fill there is no earlier price to weight, so fillPrice is used as is;
        // otherwise the existing average and the new price are weighted by their quantities.
        var blendedPrice = FilledQuantity == 0
            ? fillPrice
            : (FillPrice.Value * FilledQuantity + fillPrice * quantity) / newFilledQuantity;

        // Reaching or passing Quantity makes the order Filled and sets FilledTime; below it the
        // status is PartiallyFilled and FilledTime is null.
        var order = this with
        {
            Status = newFilledQuantity >= Quantity ? OrderStatus.Filled : OrderStatus.PartiallyFilled,
            FillPrice = blendedPrice,
            FilledQuantity = newFilledQuantity,
            FilledTime = newFilledQuantity >= Quantity ? fillTime : null,
            LastFillTime = fillTime
        };
        OrderLifecycleValidator.Validate(order);
        return order;
    }

    /// <summary>Returns a triggered copy of a stop order.</summary>
    public Order Trigger(DateTime triggerTime)
    {
        // StopLimit orders stay as they are; only the trigger time is validated.
        if (Type == OrderType.StopLimit)
        {
            // Unlike the Stop path, no status check comes before this, so a stop-limit order
            // passes whatever its status.
            if (triggerTime.Kind != DateTimeKind.Utc)
            {
                throw new ArgumentException(AhaEncoding.Aha(3750, 2, 0x537b928d, 0x20fba3ad, 0x35965f68, 0x8f05e97a, 22), nameof(triggerTime));
            }
            // A trigger time equal to SubmittedTime is accepted; only a strictly earlier time
            // throws.
            if (triggerTime < SubmittedTime)
            {
                throw new InvalidOperationException(AhaEncoding.Aha(3772, 1, 0xbe2a045b, 0xd902fae7, 0x68aa846a, 0xe443dfc8, 47));
            }

            // The same instance comes back, so no TriggeredTime is recorded and the status does
            // not change for this type.
            return this;
        }
        // Every type other than Stop and StopLimit throws here.
        if (Type != OrderType.Stop)
        {
            throw new InvalidOperationException(AhaEncoding.Aha(3821, 1, 0x5eec2c57, 0x6b7cbcc0, 0x098eea7a, 0xd33e4022, 46));
        }
        // Only Submitted or already Triggered stop orders may be triggered; a Filled or Cancelled
        // stop, for example, throws.
        if (Status != OrderStatus.Submitted && Status != OrderStatus.Triggered)
        {
            throw new InvalidOperationException($"Cannot trigger order in status {Status}.");
        }
        if (triggerTime.Kind != DateTimeKind.Utc)
        {
            throw new ArgumentException(AhaEncoding.Aha(3995, 2, 0xef54e191, 0xcc0edb33, 0x57f7a203, 0x57dbde44, 22), nameof(triggerTime));
        }
        if (triggerTime < SubmittedTime)
        {
            throw new InvalidOperationException(AhaEncoding.Aha(4017, 1, 0x75a3d075, 0xdf9b2246, 0xa9baa09c, 0x78431ae4, 51));
        }

        // Triggering twice is allowed: once the time checks pass, an already triggered order comes
        // back unchanged and keeps its first TriggeredTime.
        if (Status == OrderStatus.Triggered)
        {
            return this;
        }

        var triggered = this with
        {
            Status = OrderStatus.Triggered,
            TriggeredTime = triggerTime
        };
        OrderLifecycleValidator.Validate(triggered);
        return triggered;
    }

    /// <summary>Returns a cancelled copy of this order.</summary>
    public Order Cancel(DateTime cancelTime)
    {
        // This method checks no status or time precondition before building and validating the
        // copy.
        var order = this with
        {
            Status = OrderStatus.Cancelled,
            CancelledTime = cancelTime
        };
        OrderLifecycleValidator.Validate(order);
        return order;
    }

    /// <summary>Returns a rejected copy of this order.</summary>
    public Order Reject(string reason, DateTime rejectTime)
    {
        // Rejection has no timestamp field of its own, so the time goes into CancelledTime beside
        // the reason.
        var order = this with
        {
            Status = OrderStatus.Rejected,
            RejectReason = reason,
            CancelledTime = rejectTime
        };
        OrderLifecycleValidator.Validate(order);
        return order;
    }

    /// <summary>Returns an expired copy of an exchange-working or unresolved triggered stop order.</summary>
    public Order Expire(DateTime expiredTime)
    {
        // The UTC check runs before the status checks, so a non-UTC time throws ArgumentException
        // even for an order whose status would not allow expiry.
        if (expiredTime.Kind != DateTimeKind.Utc)
        {
            throw new ArgumentException(AhaEncoding.Aha(3899, 2, 0x0614f8f3, 0xb9d689cd, 0xab41ebb8, 0x71309e90, 23), nameof(expiredTime));
        }
        var status = Status;
        // Submitted and PartiallyFilled orders of any type may expire, but a Triggered order may
        // expire only when its type is Stop; a triggered StopLimit is refused.
        var allowed = status is OrderStatus.Submitted or OrderStatus.PartiallyFilled ||
                      (Type == OrderType.Stop && status == OrderStatus.Triggered);
        if (!allowed)
        {
            // Chooses the exception message by status group. Terminal statuses, New, Cancelling
            // and Triggered each get their own text, and any other status falls back to a message
            // naming it. The Triggered text is reached only for types other than Stop.
            var reason = status is OrderStatus.Filled or OrderStatus.Cancelled or OrderStatus.Rejected or OrderStatus.Failed or OrderStatus.Expired
                ? AhaEncoding.Aha(3948, 1, 0x2e407fd8, 0x00c8c8b6, 0x2a7f8f79, 0xab04949b, 56)
                : status == OrderStatus.New
                    ? AhaEncoding.Aha(4041, 1, 0xeccd5ca3, 0x7abeaa41, 0x24cc9043, 0x8448e086, 52)
                    : status == OrderStatus.Cancelling
                        ? AhaEncoding.Aha(3785, 1, 0xba6cd7b3, 0x113ccbed, 0x2055dffd, 0xbf1c5796, 30)
                        : status == OrderStatus.Triggered
                            ? AhaEncoding.Aha(4026, 1, 0x5eed90f3, 0x2d6b8553, 0x3cbfc641, 0x35e29e12, 37)
                            : $"Cannot expire order in status {status}.";
            throw new InvalidOperationException(reason);
        }

        // An expiry exactly at SubmittedTime is accepted; only earlier times throw.
        if (expiredTime < SubmittedTime)
        {
            throw new InvalidOperationException(AhaEncoding.Aha(3876, 1, 0x90fa7b9a, 0xd0472cd7, 0x55b526f4, 0x5712ea49, 39));
        }

        var order = this with
        {
            Status = OrderStatus.Expired,
            ExpiredTime = expiredTime
        };
        OrderLifecycleValidator.Validate(order);
        return order;
    }

    /// <summary>Returns a submitted copy of this order.</summary>
    public Order Submit()
    {
        // Changes only the status, and this method does not check the current status; the copy
        // still goes through OrderLifecycleValidator.
        var order = this with
        {
            Status = OrderStatus.Submitted
        };
        OrderLifecycleValidator.Validate(order);
        return order;
    }

    /// <summary>
    /// System.Text.Json calls this after it deserializes an Order, so stored data is checked the
    /// same way as orders built in code.
    /// </summary>
    void IJsonOnDeserialized.OnDeserialized() => OrderLifecycleValidator.Validate(this);

    public override string ToString()
    {
        // Produces text such as "Order 7: {Symbol} Buy 10 Limit @ 25.5 [Submitted]". The limit and
        // stop segments are added only when their prices are set; otherwise the value from
        // AhaEncoding.Adr takes their place.
        var text = $"Order {Id}: {Symbol} {Direction} {Quantity} {Type}";
        var limit = LimitPrice is null ? AhaEncoding.Adr("adr-aA9zzP") : $" @ {LimitPrice}";
        var stop = StopPrice is null ? AhaEncoding.Adr("adr-aA9zzP") : $" stop@{StopPrice}";
        return text + limit + stop + $" [{Status}]";
    }
}
