/*
 * Declares the engine's control surface. It creates a market environment from a config and an
 * instrument list, starts a simulation over a date range fed by market-data readers, and
 * registers, starts and stops agents by name. Most operations report success as a bool.
 */
using welvoro.model.api.com.agent;
using welvoro.model.api.com.config;
using welvoro.model.api.com.financial.securities;
using welvoro.model.api.com.playback;
using System;
using System.Collections.Generic;

namespace welvoro.model.api.com.engine
{
    public interface AMEngine
    {
        bool CreateMarketEnvironment(IMarketEngineConfig config, List<IInstrument> instruments);
        bool StopMarket(string marketName);

        bool IsMarketStarted(string marketName);
        bool IsThereMarketDataLeft(string marketName);
        /// <summary>
        /// mdReaders and timeZone are optional, and the heartbeat period defaults to one second.
        /// </summary>
        bool StartSimulation(string marketName, DateTime startDateTime, DateTime endDateTime, List<IMDReader> mdReaders = null, TimeZoneInfo timeZone = null, int heartbeatPeriodSecs = 1);

        bool RegisterAgent(AMAgent agent);
        /// <summary>
        /// Starting takes a config, while registering takes the agent object itself.
        /// </summary>
        bool StartAgent(IAgentConfig config);
        bool StopAgent(string agentName);
        List<IInstrument> SubscribedInstrumentsForAgent(string agentName);
        IMDReader CreateMDReader(IInstrument instrument, MDReaderTypes readerType, string filePath);
        void SetLoggerDirectory(string directory);
    }


}
