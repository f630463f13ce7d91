/*
 * Carries the account, routing sub-IDs and clearing details attached to a trader's orders. Each is
 * a plain string that can be set with no validation or default, and the class is marked
 * serializable.
 */
using welvoro.model.com.agent;
using System;

namespace welvoro.core.com.agent
{
    [Serializable]
    public class Trader : ITrader
    {
        public string Account { get; set; }
        public string NoAllocs { get; set; }
        public string SenderSubID { get; set; }
        public string TargetSubID { get; set; }
        public string Rule80A { get; set; }
        public string CustomerOrFirm { get; set; }
        public string ClearingAccount { get; set; }
        public string ClientID { get; set; }
        public string OmnibusAccount { get; set; }
        public string CtiCode { get; set; }
        public string CustomerAccountRefId { get; set; }
        public string ClearingFirm { get; set; }
    }
}
