/*
 * Provides enum-like classes for market-data fields, all built the same way. Each is a sealed
 * class with a private constructor, one static readonly instance per value, a static list of those
 * instances in declaration order, and a nested InnerEnum with matching members. Each instance
 * stores its name, its ordinal and its InnerEnum value, and values(), ordinal(), ToString() and
 * valueOf() read these back. Most of the classes add a FromString that turns a short code string
 * into an instance. No other instances can be built, so instances can be compared by reference.
 */
using System;
using System.Collections.Generic;
using static System.HashMapHelperClass;

namespace welvoro.model.com.financial.marketdata.enums
{
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.com.financial.securities;

/// <summary>
/// Four values; UNKNOWN is the catch-all that FromString returns for any code it does not match.
/// </summary>
public sealed class MultiLegReportingTypeEnum
{
    /// <summary>
    /// Static fields are initialized in textual order. These four instances are therefore built
    /// before valueList exists and before nextOrdinal's own initializer runs. They read nextOrdinal
    /// at its default of 0 and get ordinals 0 to 3.
    /// </summary>
    public static readonly MultiLegReportingTypeEnum OUTRIGHT = new MultiLegReportingTypeEnum("OUTRIGHT", InnerEnum.OUTRIGHT);
    public static readonly MultiLegReportingTypeEnum SINGLE_LEG = new MultiLegReportingTypeEnum("SINGLE_LEG", InnerEnum.SINGLE_LEG);
    public static readonly MultiLegReportingTypeEnum ENTIRE = new MultiLegReportingTypeEnum("ENTIRE", InnerEnum.ENTIRE);
    public static readonly MultiLegReportingTypeEnum UNKNOWN = new MultiLegReportingTypeEnum("UNKNOWN", InnerEnum.UNKNOWN);

    /// <summary>
    /// Its initializer runs before the static constructor body, so the list exists by the time the
    /// constructor adds to it.
    /// </summary>
    private static readonly IList<MultiLegReportingTypeEnum> valueList = new List<MultiLegReportingTypeEnum>();

    /// <summary>
    /// The adds follow declaration order, so in values() each instance's index equals its
    /// ordinal().
    /// </summary>
    static MultiLegReportingTypeEnum()
    {
        valueList.Add(OUTRIGHT);
        valueList.Add(SINGLE_LEG);
        valueList.Add(ENTIRE);
        valueList.Add(UNKNOWN);
    }

    public enum InnerEnum
    {
        OUTRIGHT,
        SINGLE_LEG,
        ENTIRE,
        UNKNOWN
    }

    /// <summary>
    /// Public so callers can switch on a compile-time enum, which the class instances cannot serve
    /// as. It lines up with the ordinal because both follow declaration order.
    /// </summary>
    public readonly InnerEnum innerEnumValue;
    private readonly string nameValue;
    private readonly int ordinalValue;
    /// <summary>
    /// Shared across all instances during static initialization. Its initializer sets it back to 0
    /// after the instances have already taken 0 to 3, and no instance is built after that.
    /// </summary>
    private static int nextOrdinal = 0;

    /// <summary>
    /// Private, so the four static fields are the only instances.
    /// </summary>
    private MultiLegReportingTypeEnum(string name, InnerEnum innerEnum)
    {
        nameValue = name;
        ordinalValue = nextOrdinal++;
        innerEnumValue = innerEnum;
    }

    /// <summary>
    /// Uses exact, case-sensitive comparison: '1' gives OUTRIGHT and '3' gives ENTIRE, while '01',
    /// ' 1' or '4' give UNKNOWN. val is dereferenced directly, so a null argument throws
    /// NullReferenceException.
    /// </summary>
    public static MultiLegReportingTypeEnum FromString(string val)
    {
        if (val.Equals("1"))
        {
            return OUTRIGHT;
        } else if (val.Equals("2"))
        {
            return SINGLE_LEG;
        } else if (val.Equals("3"))
        {
            return ENTIRE;
        } else
        {
            return UNKNOWN;
        }
    }

    /// <summary>
    /// Returns the class's own static list, the same object on every call, in declaration order.
    /// </summary>
    public static IList<MultiLegReportingTypeEnum> values()
    {
        return valueList;
    }

    /// <summary>
    /// Fixed at construction. Inserting a new field in the middle of the list shifts the ordinals
    /// of every value after it.
    /// </summary>
    public int ordinal()
    {
        return ordinalValue;
    }

    /// <summary>
    /// Returns the name given to the constructor, which valueOf accepts back, so ToString and
    /// valueOf round-trip.
    /// </summary>
    public override string ToString()
    {
        return nameValue;
    }

    /// <summary>
    /// Searches the names one by one with ordinal string equality. valueOf("ENTIRE") returns
    /// ENTIRE, but "entire" throws ArgumentException with the given name as its message.
    /// </summary>
    public static MultiLegReportingTypeEnum valueOf(string name)
    {
        foreach (MultiLegReportingTypeEnum enumInstance in MultiLegReportingTypeEnum.valueList)
        {
            if (enumInstance.nameValue == name)
            {
                return enumInstance;
            }
        }
        throw new ArgumentException(name);
    }
}

/// <summary>
/// Three values. FromString treats SNAPSHOT as the default instead of having a separate unknown
/// value.
/// </summary>
public sealed class SubscriptionRequestTypeEnum
{
    public static readonly SubscriptionRequestTypeEnum SNAPSHOT = new SubscriptionRequestTypeEnum("SNAPSHOT", InnerEnum.SNAPSHOT);
    public static readonly SubscriptionRequestTypeEnum SUBSCRIBE = new SubscriptionRequestTypeEnum("SUBSCRIBE", InnerEnum.SUBSCRIBE);
    public static readonly SubscriptionRequestTypeEnum UNSUBSCRIBE = new SubscriptionRequestTypeEnum("UNSUBSCRIBE", InnerEnum.UNSUBSCRIBE);

    private static readonly IList<SubscriptionRequestTypeEnum> valueList = new List<SubscriptionRequestTypeEnum>();

    static SubscriptionRequestTypeEnum()
    {
        valueList.Add(SNAPSHOT);
        valueList.Add(SUBSCRIBE);
        valueList.Add(UNSUBSCRIBE);
    }

    public enum InnerEnum
    {
        SNAPSHOT,
        SUBSCRIBE,
        UNSUBSCRIBE
    }

    /// <summary>
    /// Follows the same order as the static fields, so SUBSCRIBE has InnerEnum value 1 and ordinal
    /// 1.
    /// </summary>
    public readonly InnerEnum innerEnumValue;
    private readonly string nameValue;
    private readonly int ordinalValue;
    private static int nextOrdinal = 0;

    private SubscriptionRequestTypeEnum(string name, InnerEnum innerEnum)
    {
        nameValue = name;
        ordinalValue = nextOrdinal++;
        innerEnumValue = innerEnum;
    }

    /// <summary>
    /// '1' gives SUBSCRIBE and '2' gives UNSUBSCRIBE. Every other string, whether '0', '' or '9',
    /// gives SNAPSHOT, and null throws NullReferenceException from val.Equals.
    /// </summary>
    public static SubscriptionRequestTypeEnum FromString(string val)
    {
        if (val.Equals("1"))
        {
            return SUBSCRIBE;
        } else if (val.Equals("2"))
        {
            return UNSUBSCRIBE;
        } else
        {
            return SNAPSHOT;
        }
    }

    public static IList<SubscriptionRequestTypeEnum> values()
    {
        return valueList;
    }

    public int ordinal()
    {
        return ordinalValue;
    }

    public override string ToString()
    {
        return nameValue;
    }

    public static SubscriptionRequestTypeEnum valueOf(string name)
    {
        foreach (SubscriptionRequestTypeEnum enumInstance in SubscriptionRequestTypeEnum.valueList)
        {
            if (enumInstance.nameValue == name)
            {
                return enumInstance;
            }
        }
        throw new ArgumentException(name);
    }
}

/// <summary>
/// Twelve values with no FromString, so text converts only through valueOf by exact name, for
/// example valueOf("OUT_OF_SEQ").
/// </summary>
public sealed class TradeConditionEnum
{
    public static readonly TradeConditionEnum REGULAR = new TradeConditionEnum("REGULAR", InnerEnum.REGULAR);
    public static readonly TradeConditionEnum ISO = new TradeConditionEnum("ISO", InnerEnum.ISO);
    public static readonly TradeConditionEnum LATE = new TradeConditionEnum("LATE", InnerEnum.LATE);
    public static readonly TradeConditionEnum OPEN = new TradeConditionEnum("OPEN", InnerEnum.OPEN);
    public static readonly TradeConditionEnum EXTENDED_OUT_OF_SEQ = new TradeConditionEnum("EXTENDED_OUT_OF_SEQ", InnerEnum.EXTENDED_OUT_OF_SEQ);
    public static readonly TradeConditionEnum OUT_OF_SEQ = new TradeConditionEnum("OUT_OF_SEQ", InnerEnum.OUT_OF_SEQ);
    public static readonly TradeConditionEnum RE_OPEN = new TradeConditionEnum("RE_OPEN", InnerEnum.RE_OPEN);
    public static readonly TradeConditionEnum CLOSE = new TradeConditionEnum("CLOSE", InnerEnum.CLOSE);
    public static readonly TradeConditionEnum OTHER = new TradeConditionEnum("OTHER", InnerEnum.OTHER);
    public static readonly TradeConditionEnum CALCULATED = new TradeConditionEnum("CALCULATED", InnerEnum.CALCULATED);
    public static readonly TradeConditionEnum ERROR = new TradeConditionEnum("ERROR", InnerEnum.ERROR);
    public static readonly TradeConditionEnum CANCELLED = new TradeConditionEnum("CANCELLED", InnerEnum.CANCELLED);

    private static readonly IList<TradeConditionEnum> valueList = new List<TradeConditionEnum>();

    static TradeConditionEnum()
    {
        valueList.Add(REGULAR);
        valueList.Add(ISO);
        valueList.Add(LATE);
        valueList.Add(OPEN);
        valueList.Add(EXTENDED_OUT_OF_SEQ);
        valueList.Add(OUT_OF_SEQ);
        valueList.Add(RE_OPEN);
        valueList.Add(CLOSE);
        valueList.Add(OTHER);
        valueList.Add(CALCULATED);
        valueList.Add(ERROR);
        valueList.Add(CANCELLED);
    }

    public enum InnerEnum
    {
        REGULAR,
        ISO,
        LATE,
        OPEN,
        EXTENDED_OUT_OF_SEQ,
        OUT_OF_SEQ,
        RE_OPEN,
        CLOSE,
        OTHER,
        CALCULATED,
        ERROR,
        CANCELLED
    }

    public readonly InnerEnum innerEnumValue;
    private readonly string nameValue;
    private readonly int ordinalValue;
    private static int nextOrdinal = 0;

    /// <summary>
    /// Ordinals run 0 to 11 in the order the fields are declared, ending with CANCELLED at 11.
    /// </summary>
    private TradeConditionEnum(string name, InnerEnum innerEnum)
    {
        nameValue = name;
        ordinalValue = nextOrdinal++;
        innerEnumValue = innerEnum;
    }


    public static IList<TradeConditionEnum> values()
    {
        return valueList;
    }

    public int ordinal()
    {
        return ordinalValue;
    }

    public override string ToString()
    {
        return nameValue;
    }

    /// <summary>
    /// An unknown or differently cased name throws ArgumentException, since this class has no
    /// code-to-value fallback.
    /// </summary>
    public static TradeConditionEnum valueOf(string name)
    {
        foreach (TradeConditionEnum enumInstance in TradeConditionEnum.valueList)
        {
            if (enumInstance.nameValue == name)
            {
                return enumInstance;
            }
        }
        throw new ArgumentException(name);
    }
}

/// <summary>
/// Sixteen values, with codes '0' to '15' held in a dictionary rather than an if-chain. The names
/// mix upper case and camel case, and valueOf needs them exactly as written, such as "AllegedNew".
/// </summary>
public sealed class TradeReportTypeEnum
{
    public static readonly TradeReportTypeEnum SUBMIT = new TradeReportTypeEnum("SUBMIT", InnerEnum.SUBMIT);
    public static readonly TradeReportTypeEnum ALLEGED = new TradeReportTypeEnum("ALLEGED", InnerEnum.ALLEGED);
    public static readonly TradeReportTypeEnum ACCEPT = new TradeReportTypeEnum("ACCEPT", InnerEnum.ACCEPT);
    public static readonly TradeReportTypeEnum DECLINE = new TradeReportTypeEnum("DECLINE", InnerEnum.DECLINE);
    public static readonly TradeReportTypeEnum ADDENDUM = new TradeReportTypeEnum("ADDENDUM", InnerEnum.ADDENDUM);
    public static readonly TradeReportTypeEnum NO = new TradeReportTypeEnum("NO", InnerEnum.NO);
    public static readonly TradeReportTypeEnum CANCEL = new TradeReportTypeEnum("CANCEL", InnerEnum.CANCEL);
    public static readonly TradeReportTypeEnum BREAK = new TradeReportTypeEnum("BREAK", InnerEnum.BREAK);
    public static readonly TradeReportTypeEnum DEFAULTED = new TradeReportTypeEnum("DEFAULTED", InnerEnum.DEFAULTED);
    public static readonly TradeReportTypeEnum INVALID = new TradeReportTypeEnum("INVALID", InnerEnum.INVALID);
    public static readonly TradeReportTypeEnum PENDED = new TradeReportTypeEnum("PENDED", InnerEnum.PENDED);
    public static readonly TradeReportTypeEnum AllegedNew = new TradeReportTypeEnum("AllegedNew", InnerEnum.AllegedNew);
    public static readonly TradeReportTypeEnum AllegedAddendum = new TradeReportTypeEnum("AllegedAddendum", InnerEnum.AllegedAddendum);
    public static readonly TradeReportTypeEnum AllegedNo = new TradeReportTypeEnum("AllegedNo", InnerEnum.AllegedNo);
    public static readonly TradeReportTypeEnum AllegedCancel = new TradeReportTypeEnum("AllegedCancel", InnerEnum.AllegedCancel);
    public static readonly TradeReportTypeEnum AllegedBreak = new TradeReportTypeEnum("AllegedBreak", InnerEnum.AllegedBreak);

    private static readonly IList<TradeReportTypeEnum> valueList = new List<TradeReportTypeEnum>();

    static TradeReportTypeEnum()
    {
        valueList.Add(SUBMIT);
        valueList.Add(ALLEGED);
        valueList.Add(ACCEPT);
        valueList.Add(DECLINE);
        valueList.Add(ADDENDUM);
        valueList.Add(NO);
        valueList.Add(CANCEL);
        valueList.Add(BREAK);
        valueList.Add(DEFAULTED);
        valueList.Add(INVALID);
        valueList.Add(PENDED);
        valueList.Add(AllegedNew);
        valueList.Add(AllegedAddendum);
        valueList.Add(AllegedNo);
        valueList.Add(AllegedCancel);
        valueList.Add(AllegedBreak);

        // The map can be filled here because its field initializer, though declared further down,
        // runs before the static constructor body. Each code's number equals the value's ordinal;
        // for example, '11' maps to AllegedNew, whose ordinal is 11.
        TradeReportTypeMap["0"] = SUBMIT;
        TradeReportTypeMap["1"] = ALLEGED;
        TradeReportTypeMap["2"] = ACCEPT;
        TradeReportTypeMap["3"] = DECLINE;
        TradeReportTypeMap["4"] = ADDENDUM;
        TradeReportTypeMap["5"] = NO;
        TradeReportTypeMap["6"] = CANCEL;
        TradeReportTypeMap["7"] = BREAK;
        TradeReportTypeMap["8"] = DEFAULTED;
        TradeReportTypeMap["9"] = INVALID;
        TradeReportTypeMap["10"] = PENDED;
        TradeReportTypeMap["11"] = AllegedNew;
        TradeReportTypeMap["12"] = AllegedAddendum;
        TradeReportTypeMap["13"] = AllegedNo;
        TradeReportTypeMap["14"] = AllegedCancel;
        TradeReportTypeMap["15"] = AllegedBreak;
    }

    public enum InnerEnum
    {
        SUBMIT,
        ALLEGED,
        ACCEPT,
        DECLINE,
        ADDENDUM,
        NO,
        CANCEL,
        BREAK,
        DEFAULTED,
        INVALID,
        PENDED,
        AllegedNew,
        AllegedAddendum,
        AllegedNo,
        AllegedCancel,
        AllegedBreak
    }

    public readonly InnerEnum innerEnumValue;
    private readonly string nameValue;
    private readonly int ordinalValue;
    private static int nextOrdinal = 0;

    private TradeReportTypeEnum(string name, InnerEnum innerEnum)
    {
        nameValue = name;
        ordinalValue = nextOrdinal++;
        innerEnumValue = innerEnum;
    }

    /// <summary>
    /// Keyed by the exact code string with the default ordinal string comparison, so '07' does not
    /// match the key '7'.
    /// </summary>
    private static IDictionary<string, TradeReportTypeEnum> TradeReportTypeMap = new Dictionary<string, TradeReportTypeEnum>();

    /// <summary>
    /// Looks the code up through GetValueOrNull, from the statically imported HashMapHelperClass,
    /// rather than through the dictionary indexer.
    /// </summary>
    public static TradeReportTypeEnum FromString(string val)
    {
        return TradeReportTypeMap.GetValueOrNull(val);
    }

    public static IList<TradeReportTypeEnum> values()
    {
        return valueList;
    }

    public int ordinal()
    {
        return ordinalValue;
    }

    public override string ToString()
    {
        return nameValue;
    }

    public static TradeReportTypeEnum valueOf(string name)
    {
        foreach (TradeReportTypeEnum enumInstance in TradeReportTypeEnum.valueList)
        {
            if (enumInstance.nameValue == name)
            {
                return enumInstance;
            }
        }
        throw new ArgumentException(name);
    }
}

/// <summary>
/// Two values: CONFIRMED with ordinal 0 and UNCONFIRMED with ordinal 1.
/// </summary>
public sealed class TradingMatchStatusEnum
{
    public static readonly TradingMatchStatusEnum CONFIRMED = new TradingMatchStatusEnum("CONFIRMED", InnerEnum.CONFIRMED);
    public static readonly TradingMatchStatusEnum UNCONFIRMED = new TradingMatchStatusEnum("UNCONFIRMED", InnerEnum.UNCONFIRMED);

    private static readonly IList<TradingMatchStatusEnum> valueList = new List<TradingMatchStatusEnum>();

    static TradingMatchStatusEnum()
    {
        valueList.Add(CONFIRMED);
        valueList.Add(UNCONFIRMED);
    }

    public enum InnerEnum
    {
        CONFIRMED,
        UNCONFIRMED
    }

    public readonly InnerEnum innerEnumValue;
    private readonly string nameValue;
    private readonly int ordinalValue;
    private static int nextOrdinal = 0;

    private TradingMatchStatusEnum(string name, InnerEnum innerEnum)
    {
        nameValue = name;
        ordinalValue = nextOrdinal++;
        innerEnumValue = innerEnum;
    }

    /// <summary>
    /// '0' gives CONFIRMED. Any other non-null string, such as '1' or '', gives UNCONFIRMED rather
    /// than failing, and null throws from val.Equals.
    /// </summary>
    public static TradingMatchStatusEnum FromString(string val)
    {
        if (val.Equals("0"))
        {
            return CONFIRMED;
        } else
        {
            return UNCONFIRMED;
        }
    }

    public static IList<TradingMatchStatusEnum> values()
    {
        return valueList;
    }

    public int ordinal()
    {
        return ordinalValue;
    }

    public override string ToString()
    {
        return nameValue;
    }

    /// <summary>
    /// As in the other classes, the match is on the exact name, so 'CONFIRMED' works and
    /// 'Confirmed' throws ArgumentException.
    /// </summary>
    public static TradingMatchStatusEnum valueOf(string name)
    {
        foreach (TradingMatchStatusEnum enumInstance in TradingMatchStatusEnum.valueList)
        {
            if (enumInstance.nameValue == name)
            {
                return enumInstance;
            }
        }
        throw new ArgumentException(name);
    }
}

}
