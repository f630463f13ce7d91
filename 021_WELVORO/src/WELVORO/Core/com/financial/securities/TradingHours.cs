/*
 * Stores a session's open and close time of day, as hour and minute, together with the time zone
 * they are expressed in. The parameterless constructor defaults to 9:30 to 16:00 in
 * Time.LocalZone_Eastern. The other constructor and the setters take any values without range or
 * ordering checks, so a close before the open or an hour outside 0 to 23 is kept as given.
 */
using welvoro.collections.time;
using welvoro.model.api.com.financial.securities;


namespace welvoro.core.com.financial.securities;

public class TradingHours: AMTradingHours
{
    private TimeZoneInfo _timeZoneInfo;
    private int _openHour;
    private int _openMinute;
    private int _closeHour;
    private int _closeMinute;
    
    /// <summary>
    /// Defaults: opens 9:30 and closes 16:00 in Time.LocalZone_Eastern.
    /// </summary>
    public TradingHours()
    {
        this._timeZoneInfo = Time.LocalZone_Eastern;
        this._openHour = 9;
        this._openMinute = 30;
        this._closeHour = 16;
        this._closeMinute = 0;
    }

    /// <summary>
    /// No validation: the minute and hour values and a null zone are stored as passed.
    /// </summary>
    public TradingHours(TimeZoneInfo timeZoneInfo, int openHour, int openMinute, int closeHour, int closeMinute)
    {
        this._timeZoneInfo = timeZoneInfo;
        this._openHour = openHour;
        this._openMinute = openMinute;
        this._closeHour = closeHour;
        this._closeMinute = closeMinute;
    }

    public TimeZoneInfo TimeZoneInfo
    {
        get => _timeZoneInfo;
        set => _timeZoneInfo = value;
    }

    public int OpenHour
    {
        get => _openHour;
        set => _openHour = value;
    }

    public int OpenMinute
    {
        get => _openMinute;
        set => _openMinute = value;
    }

    public int CloseHour
    {
        get => _closeHour;
        set => _closeHour = value;
    }

    public int CloseMinute
    {
        get => _closeMinute;
        set => _closeMinute = value;
    }
}
