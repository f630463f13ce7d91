/*
 * Declares two enums nested in the partial OrderManager class and a small mutable holder,
 * PositionProtection, that pairs a symbol and direction with optional stop-loss and take-profit
 * prices and a bar timestamp. None of these types contain logic; they only carry values.
 */
using WELVORO.Core.Models;
using WELVORO.Engine.Native;
using WELVORO.Engine.Portfolio;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WELVORO.Engine.Execution
{
    public sealed partial class OrderManager : IOrderExecutionContext
    {
        /// <summary>
        /// An unset field of this type holds BrokerDeal, the first member, whose underlying value
        /// is zero.
        /// </summary>
        public enum BrokerCloseEconomicsSource
        {
            BrokerDeal,
            SessionExecutions
        }

        /// <summary>
        /// An unset field of this type holds SizedByRisk, the first member.
        /// </summary>
        public enum FixedRiskResendCheck
        {
            SizedByRisk,
            ReducesPosition,
            NotRiskSized
        }
    }

    /// <summary>
    /// Symbol and IsLong can be set only during initialization, while the stop, target and bar time
    /// stay settable, so the price levels can be moved on an existing instance.
    /// </summary>
    public sealed class PositionProtection
    {
        private readonly Symbol _symbol;

        /// <summary>
        /// Null means no stop-loss level. The setter does not check the price against IsLong, so a
        /// long with a stop above its price is not rejected here.
        /// </summary>
        private decimal? _stopLoss;

        private decimal? _takeProfit;

        private readonly bool _isLong;

        /// <summary>
        /// Holds DateTime.MinValue until SetBarTime is assigned.
        /// </summary>
        private DateTime _setBarTime;

        public Symbol Symbol
        {
            get
            {
                return _symbol;
            }
            init
            {
                _symbol = value;
            }
        }

        public decimal? StopLoss
        {
            get
            {
                return _stopLoss;
            }
            set
            {
                _stopLoss = value;
            }
        }

        public decimal? TakeProfit
        {
            get
            {
                return _takeProfit;
            }
            set
            {
                _takeProfit = value;
            }
        }

        public bool IsLong
        {
            get
            {
                return _isLong;
            }
            init
            {
                _isLong = value;
            }
        }

        public DateTime SetBarTime
        {
            get
            {
                return _setBarTime;
            }
            set
            {
                _setBarTime = value;
            }
        }
    }
}
