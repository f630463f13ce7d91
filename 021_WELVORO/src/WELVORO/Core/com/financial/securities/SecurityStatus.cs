/*
 * Holds a security status message: request id, instrument and trading status. The write-only
 * string properties forward identifying fields straight into the attached Instrument, so
 * Instrument must be assigned before any of them or a NullReferenceException follows.
 */
using welvoro.model.api.com.financial.securities;
using welvoro.model.com.financial.securities;
using welvoro.model.com.financial.securities.enums;

namespace welvoro.core.com.financial.securities;

[Serializable]
public class SecurityStatus: ISecurityStatus
{
    public string SecurityStatusReqID { get; set; }
    public IInstrument Instrument { get; set; }
    public SecurityTradingStatusEnum SecurityTradingStatus { get; set; }

    /// <summary>
    /// Write-only and virtual: nothing is stored here, the value lands on Instrument and is read
    /// back from there.
    /// </summary>
    public virtual string Symbol { set => Instrument.Symbol = value; }
    public virtual string SecurityExchange { set => Instrument.SecurityExchange = value; }
    public virtual string MaturityMonthYear { set => Instrument.MaturityMonthYear = value; }
    public virtual string MaturityDay { set => Instrument.MaturityDay = value; }
    public virtual string PutOrCall { set => Instrument.PutOrCall = value; }
    public virtual string StrikePrice { set => Instrument.StrikePrice = value; }
}
