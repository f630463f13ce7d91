/*
 * Carries what is kept for one sent screener alert and for each button press on it, as immutable
 * records filled through object initializers. A SentAlertDto reaches its presses, messages and
 * buttons through nullable lists. The two records share no state and have no methods beyond record
 * equality, ToString and with-copies.
 */
using System;
using System.Collections.Generic;

namespace WELVORO.Api.Models
{
    /// <summary>
    /// Record equality compares each property, so the Dictionary and List properties match only
    /// when they are the same instances, not when their contents are equal.
    /// </summary>
    public sealed record SentAlertDto
    {
        /// <summary>
        /// Symbol is required, so an initializer that leaves it out does not build.
        /// </summary>
        public required string Symbol { get; init; }
        public string? Strategy { get; init; }
        /// <summary>
        /// Left unset, FiredAt holds DateTime.MinValue, and so does SentAtUtc, since neither is
        /// nullable.
        /// </summary>
        public DateTime FiredAt { get; init; }
        public string? SignalKey { get; init; }        public string? Type { get; init; }        public string? Source { get; init; }        public string? Timeframe { get; init; }        public string? Direction { get; init; }        public string? Message { get; init; }        public string? Context { get; init; }
        public string? Channel { get; init; }
        public string? Status { get; init; }
        public string? Title { get; init; }
        public string? Summary { get; init; }
        public string? Detail { get; init; }
        public string? Reason { get; init; }
        public string? Error { get; init; }
        /// <summary>
        /// Null means no level was given. These three are set apart from EntryPrice, StopLoss and
        /// TakeProfit, and nothing in this record keeps the two sets equal.
        /// </summary>
        public decimal? Entry { get; init; }
        public decimal? Stop { get; init; }
        public decimal? Target { get; init; }
        public Dictionary<string, string>? Metrics { get; init; }
        public List<string>? Tags { get; init; }
        public Dictionary<string, string>? Fields { get; init; }
        public bool Silent { get; init; }
        public string? ImageUrl { get; init; }
        public List<SentAlertMessageDto>? Messages { get; init; }
        /// <summary>
        /// HasButtons is set on its own and is not worked out from Buttons.
        /// </summary>
        public bool HasButtons { get; init; }
        public List<SentAlertButtonDto>? Buttons { get; init; }
        public string? DeliveryId { get; init; }
        public DateTime? EditedAt { get; init; }
        public string? ThreadId { get; init; }
        public string? ParseMode { get; init; }
        public List<SentAlertPressDto>? Presses { get; init; }
        // The sent-alert history's fields: where the alert came from, its levels, its delivery and its buttons' state.
        public string Id { get; init; } = "";
        public string? SourceKind { get; init; }
        public DateTime SentAtUtc { get; init; }
        public string? Headline { get; init; }
        public string? Market { get; init; }
        public string? SessionId { get; init; }
        public string? InstanceKey { get; init; }
        public string? Algorithm { get; init; }
        public string? AlertId { get; init; }
        public string? EventId { get; init; }
        public string? EventStatus { get; init; }
        public string? SourceName { get; init; }
        public decimal? EntryPrice { get; init; }
        public decimal? StopLoss { get; init; }
        public decimal? TakeProfit { get; init; }
        public List<string>? Channels { get; init; }
        public Dictionary<string, string>? Delivery { get; init; }
        /// <summary>
        /// True and false record the delivery outcome, and null leaves it unknown.
        /// </summary>
        public bool? DeliverySucceeded { get; init; }
        public string? DeliveryMessage { get; init; }
        public bool ChartAvailable { get; init; }
        public string? ButtonStatus { get; init; }
        public DateTime? ButtonsExpireAtUtc { get; init; }
        public string? PressedCode { get; init; }
        public string? ButtonResult { get; init; }
    }

    public sealed record SentAlertPressDto
    {
        /// <summary>
        /// SentAt and Content must be set in every initializer, and the other fields may stay null.
        /// </summary>
        public required DateTime SentAt { get; init; }
        public required string Content { get; init; }
        public string? Title { get; init; }
        public string? LeftContent { get; init; }        public string? RightContent { get; init; }
        public string? ButtonLabel { get; init; }
        /// <summary>What the press came to, and the account it acted on.</summary>
        public string? Outcome { get; init; }
        public string? TargetAccountKey { get; init; }
    }
}
