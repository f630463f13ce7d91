using System;
using System.Collections.Generic;
using System.Linq;
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.api.com.config;
using welvoro.collections.time;
using welvoro.core.com.financial.marketdata.marketevent;
using welvoro.model.api.com.financial.securities;
using welvoro.model.com.financial.marketdata.marketevent.eums;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using welvoro.model.api.com.financial.marketdata.marketevent;
using welvoro.model.api.com.config.parent;
using welvoro.core.com.financial.marketdata;

namespace welvoro.core.com.market
{
    /// <summary>
    /// Routines for creating a list of AMMarketEvents that define the market state over time. 
    /// They are inserted into an AMDataLakeProvider by the Host and are then sent through at the appropriate
    /// time to the LMM. The LMM then fires an IMarketLifecycleEventHandler event, which is consumed by agents
    /// so that they can trade. 
    /// </summary>
    public static class MarketStateMaker
    {
        /// <summary>
        /// Returns a pair: the key holds open and close events only, the value holds the same
        /// events plus heartbeats, sorted by AMMarketEvent's ordering.
        /// </summary>
        public static KeyValuePair<IFutureMarketEvents, List<AMMarketEvent>> 
            CreateMarketStateEvents(List<IInstrument> instruments,
            DateTimeWithZone startTime, DateTimeWithZone endTime, int heartBeatPeriodSecs = 0)
        {
            List<AMMarketEvent> marketEvents = new List<AMMarketEvent>();

            // Iterate through the instruments
            foreach (IInstrument instrument in instruments)
            {
                // An instrument without trading hours throws and stops the whole build, even for
                // instruments that come before it.
                if (instrument.TradingHours == null)
                {
                    throw new Exception("Trading Hours Not Set For Instrument " + instrument);
                }
                // Instruments whose exchange starts with EVENTS get no open or close events.
                if (!instrument.SecurityExchange.StartsWith("EVENTS"))
                {

                    // OPEN events
                    marketEvents.AddRange(CreateMarketStateEvents(instrument, MarketStateTypeEnum.OPEN, startTime, endTime));
                    // CLOSE events
                    marketEvents.AddRange(CreateMarketStateEvents(instrument, MarketStateTypeEnum.CLOSED, startTime, endTime));
                }

            }
            marketEvents.Sort();
            // return the object with a snapshot of the market state at the start time.
            FutureMarketEvents fme = new FutureMarketEvents(heartBeatPeriodSecs > 0 ? new List<AMMarketEvent>(marketEvents) : marketEvents);
            if (heartBeatPeriodSecs > 0)
            {
                marketEvents.AddRange(MakeHeartbeats(startTime, endTime, heartBeatPeriodSecs));
            }
            // Sorted again because heartbeats are appended after the first sort.
            marketEvents.Sort();
            return new KeyValuePair<IFutureMarketEvents, List<AMMarketEvent>>(fme, marketEvents);
        }

        /// <summary>
        /// Makes one event of the given state per trading day in the instrument's time zone, from
        /// startTime to endTime inclusive, with weekend rules applied.
        /// </summary>
        private static List<AMMarketEvent> CreateMarketStateEvents(
            IInstrument instrument,
            MarketStateTypeEnum stateType,
            DateTimeWithZone startTime,
            DateTimeWithZone endTime)
        {
            List<AMMarketEvent> updates = new List<AMMarketEvent>();

            // 1. Convert the Times from Milliseconds into the tradingHours timezone.
            // Eg say one of the date time zones is EST5EDT. TimeZone.GetTimeZone("EST5EDT").TimeZoneInfo == EST (like GMT) or EDT (like BST)...
            TimeZoneInfo timeZone = instrument.TradingHours.TimeZoneInfo;
            DateTime startTimeZoned = TimeZoneInfo.ConvertTime(startTime.UniversalTime, timeZone);
            DateTime endTimeZoned = TimeZoneInfo.ConvertTime(endTime.UniversalTime, timeZone);

            // TSCalendar days have hours, 20 minutes (18:20)... So set the source calendar for days and hours.
            int hour = stateType == MarketStateTypeEnum.OPEN ? instrument.TradingHours.OpenHour : instrument.TradingHours.CloseHour;
            int minute = stateType == MarketStateTypeEnum.OPEN ? instrument.TradingHours.OpenMinute : instrument.TradingHours.CloseMinute;

            // Starts on the start day at the open or close time; if that is already past, the
            // first event falls on the next day.
            DateTime current = new DateTime(startTimeZoned.Year, startTimeZoned.Month, startTimeZoned.Day, hour, minute, 0);
            if (current < startTimeZoned)
            {
                current = current.AddDays(1);
            }

            while (current <= endTimeZoned)
            {
                // Assume CLOSE info is relevant
                // Add an event for closes. Sunday at 17, Saturday 16, plus 1 hour, plus 1 day
                if (current.DayOfWeek == DayOfWeek.Saturday)
                {
                    current = current.AddDays(1);
                }

                DateTimeWithZone thisMarketEventTimeZoned = new DateTimeWithZone(current, timeZone);

                if (current.DayOfWeek == DayOfWeek.Sunday)
                {
                    // On Sunday only slots after 17:00 count; a slot at 17:00 or earlier is
                    // dropped.
                    if (current.Hour > 17)// Sunday open is at 5pm ( plus one day so 6pm)
                    {
                        updates.Add(new MarketStateEvent(Time.NanoTime(thisMarketEventTimeZoned.UniversalTime), stateType, instrument.ToString(), instrument));
                    }
                }
                else if (current.DayOfWeek == DayOfWeek.Friday)
                {
                    // On Friday only slots at 17:00 or earlier count; a 17:30 close on Friday
                    // gives no event.
                    if (current.Hour <= 17)// Friday closes are at 5pm (plus one day, so Saturday 4pm)
                    {
                        updates.Add(new MarketStateEvent(Time.NanoTime(thisMarketEventTimeZoned.UniversalTime), stateType, instrument.ToString(), instrument));
                    }
                }
                else
                {
                    updates.Add(new MarketStateEvent(Time.NanoTime(thisMarketEventTimeZoned.UniversalTime), stateType, instrument.ToString(), instrument));
                }

                // A Saturday skip followed by this step moves two days, for example from Saturday
                // to Monday.
                current = current.AddDays(1.0);
            }

            return updates;
        }

        /// <summary>
        /// Heartbeats every periodicitySecs from startTime up to endTime inclusive, stepped in UTC
        /// so clock changes do not shift the spacing. A period of zero or less never ends the loop.
        /// </summary>
        public static List<AMMarketEvent> MakeHeartbeats(
            DateTimeWithZone startTime,
            DateTimeWithZone endTime,
            int periodicitySecs)
        {
            List<AMMarketEvent> updates =
                new List<AMMarketEvent>();
            DateTime start = startTime.LocalTime;
            DateTime end = endTime.LocalTime;


            // Dropping the sub-second part can leave current before start; it then moves forward
            // one period.
            DateTime current = new DateTime(start.Year, start.Month, start.Day, start.Hour, start.Minute, start.Second);
            if (current < start)
            {
                current = current.AddSeconds(periodicitySecs);
            }

            DateTime currentUtc = new DateTimeWithZone(current, startTime.TimeZone).UniversalTime;

            while (currentUtc <= endTime.UniversalTime)
            {
                updates.Add(new HeartbeatEvent(Time.NanoTime(currentUtc)));

                currentUtc = currentUtc.AddSeconds(periodicitySecs);
            }

            return updates;

        }

    }
}
