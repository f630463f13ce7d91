/*
 * Locate data for one security: settable short and locate quantities, a borrow flag, a rate and an
 * update stamp.
 */
using System;

namespace welvoro.model.com.financial.securities
{
    public interface ILocates
    {
        Int64 CumShortQty { get; set; }

        Int64 LocateQty { get; set; }

        bool EasyToBorrow { get; set; }

        String SecID { get; set; }

        double RebateRate { get; set; }

        Int64 LastUpdate { get; set; }

        String ToString();
    }
}
