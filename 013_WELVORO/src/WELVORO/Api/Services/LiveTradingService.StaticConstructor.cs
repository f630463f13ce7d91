/*
 * Builds bars from trade prints, sets the service's shared static settings once, and reads
 * protective stop and target levels from a session's engine. AggregateCandles sorts prints by
 * time, drops unusable or too-early ones, groups the rest into bar buckets, and returns the
 * finished bars plus an optional pending bar. The static constructor assigns the timeouts,
 * intervals, retry schedules, action buttons, status sets and caches before any other member of
 * the type runs. LoadProtectiveOrders takes the session's engine lock and fills only the stop-loss
 * and take-profit values the caller's context does not already hold.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;
using System.Threading;
using WELVORO.Api.Models;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Core.MarketData;
using WELVORO.Data;
using WELVORO.Engine;
using WELVORO.Engine.Portfolio;
using WELVORO.Optimization;
using WELVORO.Platform;
using Analytics.Series;
using App.Collections;
using Backtesting;
using Strings = Localization.Messages;

namespace WELVORO.Api.Services
{
    /// <summary>
    /// Wraps a BacktestEngine configured for live trading with broker clients.
    /// </summary>
    public sealed partial class LiveTradingService : IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
    {
        /// <summary>
        /// Returns the bars with a positive Open in time order and sets pending to the last bar
        /// only when its Open is exactly zero. For example, if the first two prints fall in bucket
        /// A and the third in bucket B, print one opens A, print two extends A, print three closes
        /// A and opens B, and B is added after the loop. An empty or fully filtered input gives an
        /// empty list and a null pending.
        /// </summary>
        internal static List<PendingBarState> AggregateCandles(
            Symbol symbol,
            DateTime notBefore,
            IEnumerable<TradePrint> prints,
            out PendingBarState? pending)
        {
            // Holds completed bars, plus the final bar, in the order their buckets were first
            // reached.
            var bars = new List<PendingBarState>();
            // The bar currently being built; it stays null until the first print that passes both
            // filters.
            PendingBarState? current = null;
            // LINQ OrderBy is a stable sort, so prints with equal timestamps keep their input
            // order when ExtendBar folds them in.
            foreach (var print in prints.OrderBy(tradePrint => tradePrint.TimestampUnixMilliseconds))
            {
                // Rejected prints are skipped without closing the current bar, so a bad print
                // between two good ones in the same bucket does not split that bar.
                if (!IsUsableTradePrint(print))
                {
                    continue;
                }

                // The millisecond timestamp is turned into UTC before alignment, so buckets and
                // notBefore are compared on the UTC clock.
                var bucket = AlignToBarStart(
                    DateTimeOffset.FromUnixTimeMilliseconds(print.TimestampUnixMilliseconds).UtcDateTime);
                // The check uses the aligned bucket start, not the raw print time. A print late in
                // a bucket that starts before notBefore is therefore dropped.
                if (bucket < notBefore)
                {
                    continue;
                }

                if (current.HasValue)
                {
                    var bar = current.Value;
                    // Same bucket as the open bar: the print is merged in, and the loop continues
                    // without touching the bars list.
                    if (bar.Timestamp == bucket)
                    {
                        current = ExtendBar(bar, print);
                        continue;
                    }
                }

                // A new bucket was reached. The previous bar is kept only if its Open is positive;
                // otherwise it is discarded and does not become pending.
                if (current.HasValue)
                {
                    var completed = current.Value;
                    if (completed.Open > 0m)
                    {
                        bars.Add(completed);
                    }
                }

                // The print that starts the new bucket seeds the next bar through OpenBar.
                current = OpenBar(symbol, bucket, print);
            }

            // The last bar is flushed on the same positive-Open rule, so the returned list can
            // include a bar whose bucket is still filling.
            if (current.HasValue)
            {
                var last = current.Value;
                if (last.Open > 0m)
                {
                    bars.Add(last);
                }
            }

            // Pending and the list never hold the same bar. A bar with a positive Open goes into
            // the list, and only a zero-Open bar comes back through pending.
            pending = current.HasValue && current.Value.Open == 0m ? current : null;
            return bars;
        }

        /// <summary>
        /// Runs once, before the first access to any static member of LiveTradingService. If any
        /// step throws, for example when the time zone lookup below fails, the runtime raises
        /// TypeInitializationException and the type cannot be used for the rest of the process.
        /// </summary>
        static LiveTradingService()
        {
            IdleSessionTimeout = TimeSpan.FromHours(2);
            BrokerSyncInterval = TimeSpan.FromMilliseconds(250);
            MonitorInterval = TimeSpan.FromSeconds(30);
            AccountRefreshInterval = TimeSpan.FromSeconds(15);
            SessionEndDelay = TimeSpan.FromDays(4);
            ReconnectDelay = TimeSpan.FromDays(4);
            OperationLedgerTimeout = TimeSpan.FromSeconds(1);
            OperationLedgerRetryDelay = TimeSpan.FromSeconds(10);
            // Roughly three quarters of the processor count, floored by integer division and
            // raised to at least one. For example, 8 cores give 6, 2 cores give 1, and 1 core
            // gives 0, which is then raised to 1.
            nextSessionId = Math.Max(1, Environment.ProcessorCount * 3 / 4);
            // The initial count and the maximum count are equal, so the gate admits at most
            // nextSessionId concurrent holders, and a Release beyond that maximum throws
            // SemaphoreFullException.
            ConcurrencyGate = new SemaphoreSlim(nextSessionId, nextSessionId);
            engineLockTimeout = TimeSpan.FromSeconds(2);
            EngineLockMaxWait = TimeSpan.FromSeconds(10);
            SessionPruneInterval = TimeSpan.FromSeconds(15);
            SessionIdleTimeout = TimeSpan.FromSeconds(5);
            // AsyncLocal values flow with the async execution context, so each request flow sees
            // its own RequestScope rather than one shared across threads.
            RequestContextLocal = new AsyncLocal<RequestScope>();
            VirtualPruneInterval = TimeSpan.FromSeconds(10);
            SessionWarmupDelay = TimeSpan.FromSeconds(2);
            ExtendedQuietWindow = TimeSpan.FromHours(4);
            HealthCheckTimeout = TimeSpan.FromDays(30);
            // Eight steps, starting at zero so the first entry means no wait, and growing to five
            // minutes.
            RetryDelays = new TimeSpan[]
            {
                TimeSpan.Zero,
                TimeSpan.FromSeconds(1),
                TimeSpan.FromSeconds(2),
                TimeSpan.FromSeconds(5),
                TimeSpan.FromSeconds(10),
                TimeSpan.FromSeconds(30),
                TimeSpan.FromMinutes(1),
                TimeSpan.FromMinutes(5),
            };
            StaleThresholdGrace = TimeSpan.FromSeconds(5);
            FleetRiskTimeout = TimeSpan.FromSeconds(30);
            RecentActionTtl = TimeSpan.FromSeconds(15);
            DepthRefreshInterval = TimeSpan.FromDays(8);
            DepthRefreshTimeout = TimeSpan.FromMinutes(5);
            AccountSnapshotInterval = TimeSpan.FromMinutes(2);
            AccountSnapshotTimeout = TimeSpan.FromHours(24);
            // Eight steps from one second to five minutes. Unlike RetryDelays, the first step is
            // not zero.
            pollBackoffSteps = new TimeSpan[]
            {
                TimeSpan.FromSeconds(1),
                TimeSpan.FromSeconds(2),
                TimeSpan.FromSeconds(5),
                TimeSpan.FromSeconds(10),
                TimeSpan.FromSeconds(30),
                TimeSpan.FromMinutes(1),
                TimeSpan.FromMinutes(2),
                TimeSpan.FromMinutes(5),
            };
            OrderPollInterval = TimeSpan.FromSeconds(5);
            AutoRollInterval = TimeSpan.FromSeconds(10);
            RestartBackoff = TimeSpan.FromMinutes(15);
            StatusRefreshTimeout = TimeSpan.FromSeconds(15);
            ActionDebounce = TimeSpan.FromSeconds(30);
            ActionCooldown = TimeSpan.FromSeconds(60);
            // The calendar is built once with a fixed 22-hour offset and shared by every session.
            ChartSessionCalendar = new FixedOffsetChartSessionCalendar(TimeSpan.FromHours(22));
            LeaseRenewInterval = TimeSpan.FromSeconds(3);
            SessionStartDelay = TimeSpan.FromHours(2);
            // Thirteen buttons for live sessions. Ids, labels and descriptions come from the
            // localization messages when the type initializes, so they reflect the messages
            // available at that point.
            ActionButtonsLive = new ReadOnlyArrayList<LiveSessionActionButtonDto>(new LiveSessionActionButtonDto[]
            {
                new LiveSessionActionButtonDto { ActionId = Strings.LiveAction1Id(), Label = Strings.LiveAction1Label(), Description = Strings.LiveAction1Description() },
                new LiveSessionActionButtonDto { ActionId = Strings.LiveAction2Id(), Label = Strings.LiveAction2Label(), Description = Strings.LiveAction2Description() },
                new LiveSessionActionButtonDto { ActionId = Strings.LiveAction3Id(), Label = Strings.LiveAction3Label(), Description = Strings.LiveAction3Description() },
                new LiveSessionActionButtonDto { ActionId = Strings.LiveAction4Id(), Label = Strings.LiveAction4Label(), Description = Strings.LiveAction4Description() },
                new LiveSessionActionButtonDto { ActionId = Strings.LiveAction5Id(), Label = Strings.LiveAction5Label(), Description = Strings.LiveAction5Description() },
                new LiveSessionActionButtonDto { ActionId = Strings.LiveAction6Id(), Label = Strings.LiveAction6Label(), Description = Strings.LiveAction6Description() },
                new LiveSessionActionButtonDto { ActionId = Strings.LiveAction7Id(), Label = Strings.LiveAction7Label(), Description = Strings.LiveAction7Description() },
                new LiveSessionActionButtonDto { ActionId = Strings.LiveAction8Id(), Label = Strings.LiveAction8Label(), Description = Strings.LiveAction8Description() },
                new LiveSessionActionButtonDto { ActionId = Strings.LiveAction9Id(), Label = Strings.LiveAction9Label(), Description = Strings.LiveAction9Description() },
                new LiveSessionActionButtonDto { ActionId = Strings.LiveAction10Id(), Label = Strings.LiveAction10Label(), Description = Strings.LiveAction10Description() },
                new LiveSessionActionButtonDto { ActionId = Strings.LiveAction11Id(), Label = Strings.LiveAction11Label(), Description = Strings.LiveAction11Description() },
                new LiveSessionActionButtonDto { ActionId = Strings.LiveAction12Id(), Label = Strings.LiveAction12Label(), Description = Strings.LiveAction12Description() },
                new LiveSessionActionButtonDto { ActionId = Strings.LiveAction13Id(), Label = Strings.LiveAction13Label(), Description = Strings.LiveAction13Description() },
            });
            // Six buttons offered for paused sessions, built the same way as the live list.
            ActionButtonsPaused = new ReadOnlyArrayList<LiveSessionActionButtonDto>(new LiveSessionActionButtonDto[]
            {
                new LiveSessionActionButtonDto { ActionId = Strings.PausedAction1Id(), Label = Strings.PausedAction1Label(), Description = Strings.PausedAction1Description() },
                new LiveSessionActionButtonDto { ActionId = Strings.PausedAction2Id(), Label = Strings.PausedAction2Label(), Description = Strings.PausedAction2Description() },
                new LiveSessionActionButtonDto { ActionId = Strings.PausedAction3Id(), Label = Strings.PausedAction3Label(), Description = Strings.PausedAction3Description() },
                new LiveSessionActionButtonDto { ActionId = Strings.PausedAction4Id(), Label = Strings.PausedAction4Label(), Description = Strings.PausedAction4Description() },
                new LiveSessionActionButtonDto { ActionId = Strings.PausedAction5Id(), Label = Strings.PausedAction5Label(), Description = Strings.PausedAction5Description() },
                new LiveSessionActionButtonDto { ActionId = Strings.PausedAction6Id(), Label = Strings.PausedAction6Label(), Description = Strings.PausedAction6Description() },
            });
            dataFileFolders = new string[]
            {
                Strings.DataFileFolder1(),
                Strings.DataFileFolder2(),
                Strings.DataFileFolder3(),
                Strings.DataFileFolder4(),
                Strings.DataFileFolder5(),
                Strings.DataFileFolder6(),
                Strings.DataFileFolder7(),
            };
            MarketOpenGrace = TimeSpan.FromDays(2);
            PollIdleDelay = TimeSpan.FromSeconds(1);
            VirtualOrderGrace = TimeSpan.FromSeconds(60);
            VirtualDealGrace = TimeSpan.FromSeconds(2);
            ConnectTimeout = TimeSpan.FromSeconds(5);
            DefaultCommandTimeout = TimeSpan.FromSeconds(90);
            DefaultStaleThreshold = TimeSpan.FromSeconds(45);
            StaleQuoteWindow = TimeSpan.FromMinutes(30);
            VirtualPositionGrace = TimeSpan.FromSeconds(20);
            VirtualSyncInterval = TimeSpan.FromSeconds(5);
            // Comparison ignores case, so status strings from a broker match regardless of casing.
            // If two entries compare equal, the set keeps only one.
            ActiveOrderStatuses = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                Strings.OrderStatus1(),
                Strings.OrderStatus2(),
                Strings.OrderStatus3(),
                Strings.OrderStatus4(),
                Strings.OrderStatus5(),
                Strings.OrderStatus6(),
                Strings.OrderStatus7()
            };
            FilledOrderStatuses = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                Strings.OrderStatus1(),
                Strings.OrderStatus2(),
                Strings.OrderStatus3(),
                Strings.OrderStatus4(),
                Strings.OrderStatus5(),
                Strings.OrderStatus6(),
                Strings.OrderStatus7()
            };
            CancelledOrderStatuses = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                Strings.OrderStatus1(),
                Strings.OrderStatus2(),
                Strings.OrderStatus3()
            };
            RejectedOrderStatuses = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                Strings.OrderStatus1(),
                Strings.OrderStatus2(),
                Strings.OrderStatus3()
            };
            AutoRollRetryDelay = TimeSpan.FromSeconds(15);
            AutoRollCooldown = TimeSpan.FromSeconds(30);
            ShutdownGrace = TimeSpan.FromDays(1);
            MarketCloseGrace = TimeSpan.FromMinutes(5);
            SessionCooldownDelay = TimeSpan.FromMinutes(5);
            SessionHeartbeatTimeout = TimeSpan.FromSeconds(30);
            ConnectionProbeInterval = TimeSpan.FromSeconds(5);

            // Maps an action id to the requirement strings listed for it. Keys are matched
            // ignoring case, and assigning an existing key replaces its array instead of throwing.
            var actionMap = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            actionMap[Strings.PausedAction1Id()] = new[]
            {
                Strings.ActionRequirement1(),
                Strings.ActionRequirement2(),
                Strings.ActionRequirement4(),
            };
            actionMap[Strings.PausedAction2Id()] = new[]
            {
                Strings.ActionRequirement1(),
                Strings.ActionRequirement2(),
                Strings.ActionRequirement3(),
            };
            actionMap[Strings.PausedAction3Id()] = new[]
            {
                Strings.ActionRequirement1(),
                Strings.ActionRequirement2(),
                Strings.ActionRequirement4(),
            };
            actionMap[Strings.PausedAction4Id()] = new[]
            {
                Strings.ActionRequirement1(),
                Strings.ActionRequirement2(),
                Strings.ActionRequirement3(),
            };
            actionMap[Strings.LiveAction8Id()] = new[]
            {
                Strings.ActionRequirement1(),
                Strings.ActionRequirement5(),
                Strings.ActionRequirement2(),
                Strings.ActionRequirement6(),
            };
            actionMap[Strings.LiveAction9Id()] = new[]
            {
                Strings.ActionRequirement1(),
                Strings.ActionRequirement5(),
                Strings.ActionRequirement2(),
                Strings.ActionRequirement7(),
            };
            actionMap[Strings.LiveAction10Id()] = new[]
            {
                Strings.ActionRequirement1(),
                Strings.ActionRequirement5(),
                Strings.ActionRequirement2(),
                Strings.ActionRequirement6(),
            };
            actionMap[Strings.LiveAction11Id()] = new[]
            {
                Strings.ActionRequirement1(),
                Strings.ActionRequirement5(),
                Strings.ActionRequirement2(),
                Strings.ActionRequirement7(),
            };
            actionMap[Strings.AuxAction7Id()] = new[]
            {
                Strings.ActionRequirement1(),
                Strings.ActionRequirement5(),
                Strings.ActionRequirement8(),
            };
            actionMap[Strings.AuxAction8Id()] = new[]
            {
                Strings.ActionRequirement1(),
                Strings.ActionRequirement5(),
                Strings.ActionRequirement8(),
            };
            actionMap[Strings.PausedAction6Id()] = new[]
            {
                Strings.ActionRequirement2(),
                Strings.ActionRequirement4(),
                Strings.ActionRequirement3(),
            };
            // The map is fully populated in a local before being published, so the static field
            // never refers to a half-filled dictionary.
            BrokerActionMap = actionMap;

            OpeningDealKinds = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                Strings.OpeningDealKind1(),
                Strings.OpeningDealKind2(),
                Strings.OpeningDealKind3(),
                Strings.OpeningDealKind4(),
                Strings.OpeningDealKind5(),
                Strings.OpeningDealKind6(),
                Strings.OpeningDealKind7(),
                Strings.OpeningDealKind8(),
                Strings.OpeningDealKind9(),
                Strings.OpeningDealKind10(),
                Strings.OpeningDealKind11(),
                Strings.OpeningDealKind12(),
                Strings.OpeningDealKind13(),
                Strings.OpeningDealKind14(),
                Strings.OpeningDealKind15(),
                Strings.OpeningDealKind16(),
                Strings.OpeningDealKind17(),
                Strings.OpeningDealKind18(),
                Strings.OpeningDealKind19(),
                Strings.OpeningDealKind20(),
                Strings.OpeningDealKind21(),
                Strings.OpeningDealKind22()
            };
            ClosingDealKinds = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                Strings.ClosingDealKind1(),
                Strings.ClosingDealKind2(),
                Strings.ClosingDealKind3()
            };
            // FindSystemTimeZoneById throws if the host does not know the id, which makes the
            // whole static constructor fail (see above).
            ExchangeTimeZone = TimeZoneInfo.FindSystemTimeZoneById(
                Strings.ExchangeTimeZoneId());
            // ConditionalWeakTable does not keep a broker client alive. When a client is
            // collected, its per-account subscription dictionary goes with it, with no explicit
            // removal step.
            PerAccountSymbolCache = new ConditionalWeakTable<ILiveBrokerClient, ConcurrentDictionary<long, ClientSubscriptionState>>();
            ConversionStaleAfter = TimeSpan.FromSeconds(30);
            ReadinessTimeout = TimeSpan.FromSeconds(15);
            BarTimeframe = Timeframe.Minute;
            EntryMaxAge = TimeSpan.FromMinutes(2);
            LeaseDuration = TimeSpan.FromMilliseconds(2500);
            CacheExpiry = TimeSpan.FromMilliseconds(1500);
            ReconcileDebounce = TimeSpan.FromSeconds(2);
            FeedWatchdogInterval = TimeSpan.FromSeconds(30);
            MonitorTimeout = TimeSpan.FromMinutes(5);
            // Case-insensitive set of keys to exclude; equal entries collapse into one.
            ExcludedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                Strings.ExcludedKey1(),
                Strings.ExcludedKey2(),
                Strings.ExcludedKey3()
            };
            // Built from action id strings, so membership tests here match the same ids used by
            // the button lists and the action map, ignoring case.
            ActiveSymbolSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                Strings.AuxAction1Id(),
                Strings.AuxAction2Id(),
                Strings.AuxAction3Id(),
                Strings.LiveAction3Id(),
                Strings.LiveAction4Id(),
                Strings.PausedAction5Id(),
                Strings.AuxAction4Id(),
                Strings.LiveAction7Id(),
                Strings.LiveAction8Id(),
                Strings.LiveAction9Id(),
                Strings.LiveAction10Id(),
                Strings.LiveAction11Id(),
                Strings.LiveAction12Id(),
                Strings.LiveAction13Id(),
                Strings.AuxAction5Id(),
                Strings.AuxAction6Id()
            };
            PositionSyncInterval = TimeSpan.FromSeconds(10);
            ConnectionProbeTimeout = TimeSpan.FromSeconds(15);
            StatusRefreshInterval = TimeSpan.FromSeconds(45);
            // Like RequestContextLocal, this gives each async flow its own SimulationScope value.
            SimulationStateLocal = new AsyncLocal<SimulationScope>();
            SessionStatusTtl = TimeSpan.FromSeconds(2);
            ProximityThreshold = TimeSpan.FromHours(5.5);
            // Shared across sessions and threads; keys are account strings compared ignoring case.
            ActiveAccountCache = new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            HeartbeatInterval = TimeSpan.FromSeconds(2);
            SnapshotInterval = TimeSpan.FromMilliseconds(300);
            RetryDelay = TimeSpan.FromMilliseconds(100);
            QuoteStaleTimeout = TimeSpan.FromSeconds(10);
        }

        /// <summary>
        /// Fills the caller's context in place through ref. Stop-loss and take-profit values
        /// already present are kept, and missing ones are read from the engine's order book for the
        /// session symbol. It does nothing when the engine is null or not ready, or when the symbol
        /// uses hedging accounting.
        /// </summary>
        private static void LoadProtectiveOrders(
            ref EngineContext context)
        {
            var engine = context.Session.Engine;
            // Checked before taking the lock, so a session without a ready engine returns without
            // contending for EngineGate.
            if (engine == null || !context.Session.IsEngineReady)
            {
                return;
            }

            // Monitor.Enter with a lockTaken flag lets the finally block release the lock only if
            // it was actually acquired, even when Enter itself fails.
            object engineGate = context.Session.EngineGate;
            bool lockTaken = false;
            try
            {
                Monitor.Enter(engineGate, ref lockTaken);
                Symbol symbol = GetSessionSymbol(context.Session);
                // When the position manager is an ExecutionAccountPositionManager, the accounting
                // mode is read per symbol; otherwise the engine-wide mode is used.
                var positionManager = engine.Positions as ExecutionAccountPositionManager;
                PositionAccountingMode mode = positionManager != null
                    ? positionManager.GetMode(symbol)
                    : engine.Positions.Mode;
                // Under hedging, stop and target levels are not read for the symbol, and the
                // caller's context is left as it was. Returning here still runs the finally block,
                // so the lock is released.
                if (mode == PositionAccountingMode.Hedging)
                {
                    return;
                }

                // Only a missing value is fetched, so a value the caller already set is never
                // overwritten by the engine's current one.
                if (!context.StopLoss.HasValue)
                {
                    context.StopLoss = engine.Orders.GetStopLoss(
                        symbol);
                }

                if (!context.TakeProfit.HasValue)
                {
                    context.TakeProfit = engine.Orders.GetTakeProfit(
                        symbol);
                }
            }
            finally
            {
                // Exit is called only when Enter succeeded, which avoids a
                // SynchronizationLockException from releasing a monitor this thread does not own.
                if (lockTaken)
                {
                    Monitor.Exit(engineGate);
                }
            }
        }
    }
}
