/*
 * Base for market-data replay readers. It holds the instrument, reader type and file path, and
 * tracks through IsLive whether data remains. It gives subclasses two helpers: one passes prices
 * through the instrument's tick conversion, and one classifies a timestamp as pre-market, trading
 * or post-market. Subclasses supply the next timestamp and the next data item.
 */
using System;

using welvoro.collections.time;
using welvoro.collections.wrappers;
using welvoro.model.api.com.financial.securities;
using welvoro.model.api.com.playback;
using welvoro.model.com.financial.securities.enums;

namespace welvoro.core.com.playback
{
    public abstract class MDReader : IMDReader
    {
        protected  long _entryCounter = 0;
        protected IInstrument _instrument;
        protected MDReaderTypes _mdReaderType;
        protected string _filePath;
        private int _openTime;
        private int _closeTime;


        public MDReader(IInstrument instrument, MDReaderTypes mdReaderType, string filePath)
        {
            this._instrument = instrument;
            this._mdReaderType = mdReaderType;
            this._filePath = filePath;
            this._isLive = true;

            // Trading hours are packed as hour*100+minute, so 9:30 becomes 930 and 16:00 becomes
            // 1600, and times compare as plain integers.
            _openTime = _instrument.TradingHours.OpenHour * 100 + _instrument.TradingHours.OpenMinute;
            _closeTime = _instrument.TradingHours.CloseHour * 100 + _instrument.TradingHours.CloseMinute;
            

        }
        
        protected double  priceParse(double price)
        {
            return _instrument.ConvertTicksToPrice(_instrument.ConvertPriceToTicks(price));
        }
        
        
        
        
        /// <summary>
        /// Uses local hour and minute only, and both bounds count as trading. With a 930–1600
        /// window, 9:29 is PreMarket, 16:00:45 packs to 1600 and stays ReadyToTrade, and 16:01 is
        /// PostMarket.
        /// </summary>
        protected SecurityTradingStatusEnum getTradingStatusEnum(long timestamp)
        {
            DateTime dt = Time.NanosToLocalDate(timestamp, _instrument.TradingHours.TimeZoneInfo);
            int time = dt.Hour * 100 + dt.Minute;
            
            if (time < _openTime)
            {
                return SecurityTradingStatusEnum.PreMarket;
            } else if (time > _closeTime)
            {
                return SecurityTradingStatusEnum.PostMarket;
            }
            return SecurityTradingStatusEnum.ReadyToTrade;
        }
        
        
        public abstract long? GetNextTimestamp();
        public abstract TimestampedData<IInstrument> GetNextTimestampedData();

        protected bool _isLive;
        public bool IsLive
        {
            get
            {
                return _isLive;
            }
            set => this._isLive  = value;
        }
    }
}
