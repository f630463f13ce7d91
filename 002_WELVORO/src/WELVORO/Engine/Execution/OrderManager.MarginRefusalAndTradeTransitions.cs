/*
 * Defines four small immutable value types nested in OrderManager that carry grouped results
 * between its steps: a margin refusal for one order, commission amounts beside their quote, four
 * per-symbol order flags, and the closed/open pair of trades from a trade transition. Each type is
 * filled through a positional constructor or init properties and can be deconstructed back into
 * its members. Each compares member by member with default equality comparers and prints as "Name
 * { Member = value, ... }". They share no state and need no order of calls; only MarginRefusal is
 * visible outside OrderManager.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text;
using WELVORO.Core.Models;
using WELVORO.Engine.Native;
using WELVORO.Engine.Portfolio;
using Microsoft.Extensions.Logging;

namespace WELVORO.Engine.Execution;

public sealed partial class OrderManager: IOrderExecutionContext {
	/// <summary>
	/// Value record of one refused order: the margin it needed, the free margin available, and the
	/// currency both amounts are in.
	/// </summary>
	public readonly struct MarginRefusal: IEquatable<MarginRefusal> {
		public MarginRefusal(long OrderId, decimal RequiredMargin, decimal FreeMargin, string AccountCurrency) {
			this.OrderId=OrderId;
			this.RequiredMargin=RequiredMargin;
			this.FreeMargin=FreeMargin;
			this.AccountCurrency=AccountCurrency;
		}

		public long OrderId { get; init; }
		public decimal RequiredMargin { get; init; }
		public decimal FreeMargin { get; init; }
		public string AccountCurrency { get; init; }

		/// <summary>
		/// Example: OrderId 7, RequiredMargin 150.5, FreeMargin 100 and AccountCurrency "USD" print
		/// as "MarginRefusal { OrderId = 7, RequiredMargin = 150.5, FreeMargin = 100,
		/// AccountCurrency = USD }". The decimal separator follows the current culture.
		/// </summary>
		public override string ToString() {
			StringBuilder builder=new StringBuilder();
			builder.Append(nameof(MarginRefusal));
			builder.Append(" { ");
			// PrintMembers always returns true, so the space before the closing brace is always
			// written.
			if (PrintMembers(builder))
				builder.Append(' ');
			builder.Append('}');
			return builder.ToString();
		}

		private bool PrintMembers(StringBuilder builder) {
			builder.Append(nameof(OrderId));
			builder.Append(" = ");
			builder.Append(OrderId.ToString());
			builder.Append(", ");
			builder.Append(nameof(RequiredMargin));
			builder.Append(" = ");
			builder.Append(RequiredMargin.ToString());
			builder.Append(", ");
			builder.Append(nameof(FreeMargin));
			builder.Append(" = ");
			builder.Append(FreeMargin.ToString());
			builder.Append(", ");
			builder.Append(nameof(AccountCurrency));
			builder.Append(" = ");
			// The cast to object makes a null currency append nothing instead of failing, so the
			// text ends in "AccountCurrency = ".
			builder.Append((object?)AccountCurrency);
			return true;
		}

		/// <summary>
		/// Both operators defer to Equals(MarginRefusal), so == and != cannot disagree with it.
		/// </summary>
		public static bool operator !=(MarginRefusal left,MarginRefusal right) {
			return !(left==right);
		}

		public static bool operator ==(MarginRefusal left,MarginRefusal right) {
			return left.Equals(right);
		}

		public override int GetHashCode() {
			// Combines the member hashes by multiplying the running value by -1521134295 and
			// adding the next hash, with int overflow wrapping; a null currency contributes 0.
			return ((((EqualityComparer<long>.Default.GetHashCode(OrderId)*-1521134295)+EqualityComparer<decimal>.Default.GetHashCode(RequiredMargin))*-1521134295)+EqualityComparer<decimal>.Default.GetHashCode(FreeMargin))*-1521134295+EqualityComparer<string>.Default.GetHashCode(AccountCurrency);
		}

		public override bool Equals(object? obj) {
			// Returns false for null or for any boxed value of another type before unboxing.
			return obj is MarginRefusal&&Equals((MarginRefusal)obj);
		}

		public bool Equals(MarginRefusal other) {
			// Decimals compare by numeric value, so 1.0m equals 1.00m, and their hashes match too.
			// The currency comparison is ordinal and case-sensitive, so "usd" and "USD" differ.
			return EqualityComparer<long>.Default.Equals(OrderId,other.OrderId)&&EqualityComparer<decimal>.Default.Equals(RequiredMargin,other.RequiredMargin)&&EqualityComparer<decimal>.Default.Equals(FreeMargin,other.FreeMargin)&&EqualityComparer<string>.Default.Equals(AccountCurrency,other.AccountCurrency);
		}

		/// <summary>
		/// Allows `var (id, required, free, currency) = refusal;`, in constructor order.
		/// </summary>
		public void Deconstruct(out long OrderId, out decimal RequiredMargin, out decimal FreeMargin, out string AccountCurrency) {
			OrderId=this.OrderId;
			RequiredMargin=this.RequiredMargin;
			FreeMargin=this.FreeMargin;
			AccountCurrency=this.AccountCurrency;
		}
	}

	/// <summary>
	/// Holds a PendingCommission quote together with the commission expressed as an account amount
	/// and a reporting amount.
	/// </summary>
	private readonly struct CommissionAmounts: IEquatable<CommissionAmounts> {
		public CommissionAmounts(PendingCommission Quote, decimal AccountAmount, decimal ReportingAmount) {
			this.Quote=Quote;
			this.AccountAmount=AccountAmount;
			this.ReportingAmount=ReportingAmount;
		}

		public PendingCommission Quote { get; init; }
		public decimal AccountAmount { get; init; }
		public decimal ReportingAmount { get; init; }

		public override string ToString() {
			StringBuilder builder=new StringBuilder();
			builder.Append(nameof(CommissionAmounts));
			builder.Append(" { ");
			if (PrintMembers(builder))
				builder.Append(' ');
			builder.Append('}');
			return builder.ToString();
		}

		private bool PrintMembers(StringBuilder builder) {
			builder.Append(nameof(Quote));
			builder.Append(" = ");
			// The quote's text comes from PendingCommission's own ToString.
			builder.Append(Quote.ToString());
			builder.Append(", ");
			builder.Append(nameof(AccountAmount));
			builder.Append(" = ");
			builder.Append(AccountAmount.ToString());
			builder.Append(", ");
			builder.Append(nameof(ReportingAmount));
			builder.Append(" = ");
			builder.Append(ReportingAmount.ToString());
			return true;
		}

		public static bool operator !=(CommissionAmounts s,CommissionAmounts v) {
			return !(s==v);
		}

		public static bool operator ==(CommissionAmounts s,CommissionAmounts v) {
			return s.Equals(v);
		}

		public override int GetHashCode() {
			// Uses the same multiply-and-add hash scheme, so two values are interchangeable as
			// keys only if PendingCommission's equality and hash agree.
			return (EqualityComparer<PendingCommission>.Default.GetHashCode(Quote)*-1521134295+EqualityComparer<decimal>.Default.GetHashCode(AccountAmount))*-1521134295+EqualityComparer<decimal>.Default.GetHashCode(ReportingAmount);
		}

		public override bool Equals(object? obj) {
			return obj is CommissionAmounts&&Equals((CommissionAmounts)obj);
		}

		public bool Equals(CommissionAmounts other) {
			return EqualityComparer<PendingCommission>.Default.Equals(Quote,other.Quote)&&EqualityComparer<decimal>.Default.Equals(AccountAmount,other.AccountAmount)&&EqualityComparer<decimal>.Default.Equals(ReportingAmount,other.ReportingAmount);
		}

		public void Deconstruct(out PendingCommission Quote, out decimal AccountAmount, out decimal ReportingAmount) {
			Quote=this.Quote;
			AccountAmount=this.AccountAmount;
			ReportingAmount=this.ReportingAmount;
		}
	}

	/// <summary>
	/// Four independent yes/no facts about one symbol's orders and trades; the struct enforces no
	/// link between them, so for example HasPendingNonMarketOrders can be true while
	/// HasPendingOrders is false.
	/// </summary>
	private readonly struct SymbolOrderFlags: IEquatable<SymbolOrderFlags> {
		public SymbolOrderFlags(bool HasPendingOrders, bool HasPendingNonMarketOrders, bool HasProtectionOrders, bool HasOpenTrades) {
			this.HasPendingOrders=HasPendingOrders;
			this.HasPendingNonMarketOrders=HasPendingNonMarketOrders;
			this.HasProtectionOrders=HasProtectionOrders;
			this.HasOpenTrades=HasOpenTrades;
		}

		public bool HasPendingOrders { get; init; }
		public bool HasPendingNonMarketOrders { get; init; }
		public bool HasProtectionOrders { get; init; }
		public bool HasOpenTrades { get; init; }

		public override string ToString() {
			StringBuilder builder=new StringBuilder();
			builder.Append(nameof(SymbolOrderFlags));
			builder.Append(" { ");
			if (PrintMembers(builder))
				builder.Append(' ');
			builder.Append('}');
			return builder.ToString();
		}

		private bool PrintMembers(StringBuilder builder) {
			builder.Append(nameof(HasPendingOrders));
			builder.Append(" = ");
			// bool.ToString writes "True" or "False".
			builder.Append(HasPendingOrders.ToString());
			builder.Append(", ");
			builder.Append(nameof(HasPendingNonMarketOrders));
			builder.Append(" = ");
			builder.Append(HasPendingNonMarketOrders.ToString());
			builder.Append(", ");
			builder.Append(nameof(HasProtectionOrders));
			builder.Append(" = ");
			builder.Append(HasProtectionOrders.ToString());
			builder.Append(", ");
			builder.Append(nameof(HasOpenTrades));
			builder.Append(" = ");
			builder.Append(HasOpenTrades.ToString());
			return true;
		}

		public static bool operator !=(SymbolOrderFlags s,SymbolOrderFlags v) {
			return !(s==v);
		}

		public static bool operator ==(SymbolOrderFlags s,SymbolOrderFlags v) {
			return s.Equals(v);
		}

		public override int GetHashCode() {
			// A false flag hashes to 0 and a true flag to 1, so the all-false value hashes to 0.
			return ((EqualityComparer<bool>.Default.GetHashCode(HasPendingOrders)*-1521134295+EqualityComparer<bool>.Default.GetHashCode(HasPendingNonMarketOrders))*-1521134295+EqualityComparer<bool>.Default.GetHashCode(HasProtectionOrders))*-1521134295+EqualityComparer<bool>.Default.GetHashCode(HasOpenTrades);
		}

		public override bool Equals(object? obj) {
			return obj is SymbolOrderFlags&&Equals((SymbolOrderFlags)obj);
		}

		public bool Equals(SymbolOrderFlags other) {
			return EqualityComparer<bool>.Default.Equals(HasPendingOrders,other.HasPendingOrders)&&EqualityComparer<bool>.Default.Equals(HasPendingNonMarketOrders,other.HasPendingNonMarketOrders)&&EqualityComparer<bool>.Default.Equals(HasProtectionOrders,other.HasProtectionOrders)&&EqualityComparer<bool>.Default.Equals(HasOpenTrades,other.HasOpenTrades);
		}

		public void Deconstruct(out bool HasPendingOrders, out bool HasPendingNonMarketOrders, out bool HasProtectionOrders, out bool HasOpenTrades) {
			HasPendingOrders=this.HasPendingOrders;
			HasPendingNonMarketOrders=this.HasPendingNonMarketOrders;
			HasProtectionOrders=this.HasProtectionOrders;
			HasOpenTrades=this.HasOpenTrades;
		}
	}

	/// <summary>
	/// Pairs the trade a transition closed with the trade it opened; either reference may be null.
	/// </summary>
	private readonly struct TradeTransitionResult: IEquatable<TradeTransitionResult> {
		public TradeTransitionResult(Trade ClosedTrade, Trade OpenTrade) {
			this.ClosedTrade=ClosedTrade;
			this.OpenTrade=OpenTrade;
		}

		public Trade ClosedTrade { get; init; }
		public Trade OpenTrade { get; init; }

		public override string ToString() {
			StringBuilder builder=new StringBuilder();
			builder.Append(nameof(TradeTransitionResult));
			builder.Append(" { ");
			if (PrintMembers(builder))
				builder.Append(' ');
			builder.Append('}');
			return builder.ToString();
		}

		private bool PrintMembers(StringBuilder builder) {
			builder.Append(nameof(ClosedTrade));
			builder.Append(" = ");
			// The object cast makes a null trade print as empty text and otherwise uses Trade's
			// ToString.
			builder.Append((object?)ClosedTrade);
			builder.Append(", ");
			builder.Append(nameof(OpenTrade));
			builder.Append(" = ");
			builder.Append((object?)OpenTrade);
			return true;
		}

		public static bool operator !=(TradeTransitionResult s,TradeTransitionResult v) {
			return !(s==v);
		}

		public static bool operator ==(TradeTransitionResult s,TradeTransitionResult v) {
			return s.Equals(v);
		}

		public override int GetHashCode() {
			// The hash and Equals both depend on whatever equality Trade defines for its
			// instances.
			return EqualityComparer<Trade>.Default.GetHashCode(ClosedTrade)*-1521134295+EqualityComparer<Trade>.Default.GetHashCode(OpenTrade);
		}

		public override bool Equals(object? obj) {
			return obj is TradeTransitionResult&&Equals((TradeTransitionResult)obj);
		}

		public bool Equals(TradeTransitionResult other) {
			return EqualityComparer<Trade>.Default.Equals(ClosedTrade,other.ClosedTrade)&&EqualityComparer<Trade>.Default.Equals(OpenTrade,other.OpenTrade);
		}

		public void Deconstruct(out Trade ClosedTrade, out Trade OpenTrade) {
			ClosedTrade=this.ClosedTrade;
			OpenTrade=this.OpenTrade;
		}
	}
}
