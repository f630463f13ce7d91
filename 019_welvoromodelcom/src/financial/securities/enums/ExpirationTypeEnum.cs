/*
 * How an expiration is given, daily or by date; Daily is the default.
 */
namespace welvoro.model.com.financial.securities.enums
{
    public enum ExpirationTypeEnum
    {
        Daily,
        Date

    }; //	end of enum:ExpirationTypeEnum


}
