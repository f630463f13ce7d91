/*
 * Describes one leg by its security ID, a Double ratio quantity and a side.
 */
using System;
using welvoro.model.api.com.financial.marketdata;

namespace welvoro.model.com.financial.securities
{
    public interface ILegSecurityDef
    {
        String LegSecurityID { get; set; }
        Double LegRatioQty { get; set; }
        SideEnum LegSide { get; set; }
    }
}
