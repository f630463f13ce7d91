/*
 * Declares a matching engine that takes timestamped instrument data through Enqueue and broadcasts
 * its order book, with a config that names a single target instrument.
 */
using welvoro.collections.wrappers;
using welvoro.model.api.com.config.parent;
using welvoro.model.api.com.financial.securities;
using welvoro.model.com.financial.orders;
using welvoro.model.com.financial.securities;

namespace welvoro.model.com.market.matching
{

    public interface IMatchingEngine
    {

        void Enqueue(TimestampedData<IInstrument> data);

        /// <summary>
        /// Broadcast order book.
        /// </summary>
        void PublishOrderBook();



    }


    public interface IMatchingEngineConfig : IAMConfig
    {
        IInstrument TargetInstrument { get; }
    }


}
