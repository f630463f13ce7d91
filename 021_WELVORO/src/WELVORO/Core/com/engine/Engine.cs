/*
 * Exposes a process-wide singleton that forwards market and agent operations to the
 * MarketConfigManager and AgentConfigManager singletons. CreateMarketEnvironment builds a matching
 * market together with a paired replay market and replay agent. It checks each stage and polls
 * until the securities and subscriptions match the instrument list. StopMarket likewise polls
 * until shutdown is complete. Both methods report failure by throwing, so true is the only value
 * they return.
 */
using welvoro.collections.time;
using welvoro.core.com.agent;
using welvoro.core.com.agent.managers;
using welvoro.core.com.agent.replay;
using welvoro.core.com.market.managers;
using welvoro.core.com.market.matching;
using welvoro.core.com.playback;
using welvoro.model.api.com.agent;
using welvoro.model.api.com.config;
using welvoro.model.api.com.engine;
using welvoro.model.api.com.financial.securities;
using welvoro.model.api.com.market;
using welvoro.model.api.com.playback;
using welvoro.model.com.engine;
using System;
using System.Collections.Generic;
using System.Threading;

namespace welvoro.core.com.engine
{
    public class Engine : welvoro.model.com.engine.IEngine, AMEngine
    {

        /// <summary>
        /// In its default mode, Lazy&lt;T&gt; builds the single instance once, on first access,
        /// even when it is read concurrently.
        /// </summary>
        private static readonly Lazy<Engine> _instance = new Lazy<Engine>(() =>
        { return new Engine(); });
        
        
        public static Engine Instance { get { return _instance.Value; } }
        
        private Engine()
        {
        }

        public void SendSecurityDefinitions(string agentName)
        {
            AgentConfigManager.Instance.SendSecurityDefinitions(agentName);
        }

        public void SendNotification(INotification notification)
        {

        }

        public bool CreateMarketEnvironment(IMarketEngineConfig mec, List<IInstrument> instruments)
        {

            // The replay market takes the matching market's name with a -ReM suffix and is given
            // the same instruments.
            ReplayMarketConfig rec = new ReplayMarketConfig(mec.Name + "-ReM", mec.MatchingMarketID, 100000, mec.Name, instruments, 1234);

            // The replay agent links the matching market's id to the replay market by name.
            ReplayAgentConfig rac = new ReplayAgentConfig(mec.Name + "-ReA", mec.MatchingMarketID, rec.Name);

            // Order matters: both markets are created first, then initialized, then checked as
            // started, and only then are securities counted.
            if (!MarketConfigManager.Instance.CreateMatchingEngineMarket(mec))
            {
                throw new Exception("Fail Creating Matching Market");
            }
            if (!MarketConfigManager.Instance.CreateReplayMarket(rec))
            {
                throw new Exception("Fail Creating Replay Market");
            }

            if (!MarketConfigManager.Instance.InitMatchingEngineMarket(mec.Name))
            {
                throw new Exception("Fail Init Matching Market");
            }
            if (!MarketConfigManager.Instance.InitReplayMarket(rec.Name))
            {
                throw new Exception("Fail Init Replay Market");
            }
            if (!MarketConfigManager.Instance.IsMarketStarted(mec.Name))
            {
                throw new Exception("Matching Market Not Active");
            }
            if (!MarketConfigManager.Instance.IsMarketStarted(rec.Name))
            {
                throw new Exception("Replay Market Not Active");
            }

            // Polls up to 100 times at 250 ms intervals, about 25 seconds in all, for the matching
            // market to list every instrument. The check after the loop catches a timeout.
            for (int i = 0; i < 100; i++)
            {
                if (MarketConfigManager.Instance.GetActiveMarket(mec.Name).GetNumSecurities() == instruments.Count)
                {
                    break;
                }
                else
                {
                    Thread.Sleep(250);
                }
            }

            if (MarketConfigManager.Instance.GetActiveMarket(mec.Name).GetNumSecurities() != instruments.Count)
            {
                throw new Exception("Not Enough Matching Market Securities");
            }

            // Being started is not enough: both markets must also report RUNNING before the agent
            // starts.
            if (MarketConfigManager.Instance.GetMarketState(mec.Name) != MarketStateEnum.RUNNING)
            {
                throw new Exception("Matching Market Not Running");
            }
            if (MarketConfigManager.Instance.GetMarketState(rec.Name) != MarketStateEnum.RUNNING)
            {
                throw new Exception("Replay Market Not Running");
            }

            ReplayAgent ra = new ReplayAgent();
            // The replay agent is given the matching market's clock before it is started.
            ra.Clock = MarketConfigManager.Instance.GetActiveMarket(mec.Name).GetClock();
            AgentConfigManager.Instance.StartAgent(ra, rac);

            // Waits until the subscription list holds every instrument, or the polling times out.
            for (int i = 0; i < 100; i++)
            {
                if (AgentConfigManager.Instance.GetAgent(rac.Name).GetInstrumentInfo().Count == instruments.Count)
                {
                    break;
                }
                else
                {
                    Thread.Sleep(250);
                }
            }

            // The subscription count must equal the instrument count exactly, so both fewer and
            // more subscriptions throw.
            if (AgentConfigManager.Instance.GetAgent(rac.Name).GetInstrumentInfo().Count != instruments.Count)
            {
                throw new Exception("Not Enough Subscriptions");
            }

            return true;
        }

        public bool StopMarket(string name)
        {
            // Shutdown is followed by the same 100-by-250 ms poll, this time waiting for STOPPED.
            // A market that has still not stopped after about 25 seconds throws.
            MarketConfigManager.Instance.GetActiveMarket(name).Shutdown();
            for (int i = 0; i < 100; i++)
            {
                if (MarketConfigManager.Instance.GetMarketState(name) == MarketStateEnum.STOPPED)
                {
                    break;
                }
                else
                {
                    Thread.Sleep(250);
                }
            }

            if (MarketConfigManager.Instance.GetMarketState(name) != MarketStateEnum.STOPPED)
            {
                throw new Exception("Matching Market Not Stopped");
            }

            return true;
        }

        public bool IsMarketStarted(string name)
        {
            // Any state other than RUNNING counts as not started.
            return MarketConfigManager.Instance.GetMarketState(name) == MarketStateEnum.RUNNING;
        }

        public bool IsThereMarketDataLeft(string name)
        {
            return MarketConfigManager.Instance.IsThereMarketDataLeft(name);
        }

        public bool StartSimulation(string marketName, DateTime startDateTime, DateTime endDateTime, List<IMDReader> mdReaders = null, TimeZoneInfo timeZone = null, int heartbeatPeriodSecs = 1)
        {
            // When no zone is given, both dates are read as Eastern time.
            if (timeZone == null)
            {
                timeZone = Time.LocalZone_Eastern;
            }

            DateTimeWithZone startDateTimeWithZone = new DateTimeWithZone(startDateTime, timeZone);
            DateTimeWithZone endDateTimeWithZone = new DateTimeWithZone(endDateTime, timeZone);

            // The heartbeat period defaults to one second and is passed through unchanged, along
            // with the optional readers.
            return MarketConfigManager.Instance.StartSimulation(marketName, startDateTimeWithZone, endDateTimeWithZone, mdReaders, heartbeatPeriodSecs);
        }

        public bool RegisterAgent(AMAgent agent)
        {
            return AgentConfigManager.Instance.RegisterAgent(agent);
        }

        public bool StartAgent(IAgentConfig config)
        {
            return AgentConfigManager.Instance.StartAgent(config);
        }

        public bool StopAgent(string agentName)
        {
            // Success means the manager returned a non-null result for the agent.
            return AgentConfigManager.Instance.StopAgent(agentName) != null;
        }

        public List<IInstrument> SubscribedInstrumentsForAgent(string agentName)
        {
            return AgentConfigManager.Instance.SubscribedInstrumentsForAgent(agentName);
        }

        public void SetLoggerDirectory(string directory)
        {
            welvoro.logging.com.settings.LoggerSettings.Instance.LoggerDirectory = directory;
        }

        public IMDReader CreateMDReader(IInstrument instrument, MDReaderTypes readerType, string filePath)
        {
            // A reader type that is not listed in the switch leaves this null, and null is
            // returned.
            MDReader? mdReader = null;

            switch (readerType)
            {
                // Each case builds its reader from the same instrument, reader type and file path.
                case MDReaderTypes.OTC_BOOK_10:
                    mdReader = new MDReader_OTC_Book10(instrument, readerType, filePath);
                    break;
                case MDReaderTypes.OTC_TAQ_TRADES:
                    mdReader = new MDReader_OTC_TAQ_Trades(instrument, readerType, filePath);
                    break;
                case MDReaderTypes.TREASURY_YIELD:
                    mdReader = new MDReader_EconomicNumbers(instrument, readerType, filePath);
                    break;
            }
            return mdReader;
        }
    }
}
