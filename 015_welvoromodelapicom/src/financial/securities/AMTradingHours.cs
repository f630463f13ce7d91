/*
 * Daily open and close times as hour and minute fields, together with their time zone.
 */
using System;

namespace welvoro.model.api.com.financial.securities
{
    public interface AMTradingHours
    {
        TimeZoneInfo TimeZoneInfo { get; set; }
        int OpenHour { get; set; }
        int OpenMinute { get; set; }
        int CloseHour { get; set; }
        int CloseMinute { get; set; }
    }
}
