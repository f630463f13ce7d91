
/*
 * Decodes several inbound TWS socket message types into TwsObject key/value records and passes
 * each to DispatchMessage with an event name from Resources.Messages. Each reader takes the shared
 * MessageReader by ref and consumes fields strictly in wire order, so every read must stay in
 * sequence. serverVersion, plus a per-message version for contract details, decides which optional
 * fields are on the wire, and defaults fill the rest. ReadExecutionDetails and ReadFundamentalData
 * both decode their contract through ReadExecutionData. ReadPortfolioUpdate dispatches once per
 * bar, and ReadCompletedOrder dispatches only for tick types 1 to 4.
 */
namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersTwsSocketTransport : IInteractiveBrokersTwsTransport, IDisposable
{
    private void ReadContractDetails(ref MessageReader cursor, int serverVersion, long timestampUtcTicks)
    {
        // From ServerVersion164 on, no version field is sent and version is fixed at 8, so every
        // version-gated block below runs. An older server sending version 5 gets requestId,
        // underlyingContractId, longName and primaryExchange read, while the version 6, 7 and 8
        // blocks keep their defaults.
        int version = serverVersion < ServerVersion164 ? cursor.ReadInt() : 8;
        // Below version 3 no request id is on the wire, so -1 is dispatched in its place.
        int requestId = version >= 3 ? cursor.ReadInt() : -1;
        string symbol = cursor.ReadNext();
        string securityType = cursor.ReadNext();
        (string lastTradeDateOrContractMonth, string lastTradeTime) = SplitDashPair(cursor.ReadNext());
        // Older servers do not send this field, so it takes the Resources.Messages.cl() default
        // without consuming anything.
        string lastTradeDate = serverVersion >= MessageCode182 ? cursor.ReadNext() : Resources.Messages.cl();
        double strike = cursor.ReadDouble();
        string right = cursor.ReadNext();
        string exchange = cursor.ReadNext();
        string currency = cursor.ReadNext();
        string localSymbol = cursor.ReadNext();
        string marketName = cursor.ReadNext();
        string tradingClass = cursor.ReadNext();
        int contractId = cursor.ReadInt();
        double minTick = cursor.ReadDouble();

        // Older servers send one extra field after minTick that this reader discards; skipping it
        // keeps multiplier aligned.
        if (serverVersion < ServerVersion164)
        {
            cursor.Skip(1);
        }

        string multiplier = cursor.ReadNext();
        string orderTypes = cursor.ReadNext();
        string validExchanges = cursor.ReadNext();
        int priceMagnifier = cursor.ReadInt();
        int underlyingContractId = version >= 4 ? cursor.ReadInt() : 0;

        // These defaults stand whenever the matching version block does not run, so the dispatched
        // record always has every key.
        string longName = Resources.Messages.cl();
        string primaryExchange = Resources.Messages.cl();
        if (version >= 5)
        {
            longName = UnescapeUnicode(cursor.ReadNext());
            primaryExchange = cursor.ReadNext();
        }

        string contractMonth = Resources.Messages.cl();
        string industry = Resources.Messages.cl();
        string category = Resources.Messages.cl();
        string subcategory = Resources.Messages.cl();
        string timeZoneId = Resources.Messages.cl();
        string tradingHours = Resources.Messages.cl();
        string liquidHours = Resources.Messages.cl();
        if (version >= 6)
        {
            contractMonth = cursor.ReadNext();
            industry = cursor.ReadNext();
            category = cursor.ReadNext();
            subcategory = cursor.ReadNext();
            timeZoneId = cursor.ReadNext();
            tradingHours = cursor.ReadNext();
            liquidHours = cursor.ReadNext();
        }

        string evRule = Resources.Messages.cl();
        double evMultiplier = 0d;
        // The version 8 fields come before the version 7 list because that is their order on the
        // wire; swapping the blocks would shift every later read.
        if (version >= 8)
        {
            evRule = cursor.ReadNext();
            evMultiplier = cursor.ReadDouble();
        }

        if (version >= 7)
        {
            // Each entry is a pair of fields, matching the 2 passed to ReadCount, and both are
            // skipped so the entries never reach the dispatched record.
            int securityIdCount = cursor.ReadCount(2, Resources.Messages.@in());
            for (int index = 0; index < securityIdCount; index++)
            {
                cursor.Skip(1);
                cursor.Skip(1);
            }
        }

        int aggregateGroup = cursor.ReadInt();
        string underlyingSymbol = cursor.ReadNext();
        string underlyingSecurityType = cursor.ReadNext();
        string marketRuleIds = cursor.ReadNext();
        string realExpirationDate = cursor.ReadNext();
        string stockType = cursor.ReadNext();

        // Only servers from 163 up to just below ServerVersion164 send this one extra field.
        if (serverVersion >= 163 && serverVersion < ServerVersion164)
        {
            cursor.Skip(1);
        }

        decimal minSize;
        decimal sizeIncrement;
        decimal suggestedSizeIncrement;
        if (serverVersion >= ServerVersion164)
        {
            minSize = cursor.ReadDecimal();
            sizeIncrement = cursor.ReadDecimal();
            suggestedSizeIncrement = cursor.ReadDecimal();
        }
        else
        {
            // Servers older than ServerVersion164 send no size fields, so all three are set to
            // decimal.MaxValue instead of being read.
            minSize = decimal.MaxValue;
            sizeIncrement = decimal.MaxValue;
            suggestedSizeIncrement = decimal.MaxValue;
        }

        // For this security type, newer servers append 17 fields that are skipped in one step; the
        // comparison is ordinal and case-sensitive.
        if (serverVersion >= HistoricalDataCode && string.Equals(securityType, Resources.Messages.iO(), StringComparison.Ordinal))
        {
            cursor.Skip(17);
        }

        if (serverVersion >= MessageCode186)
        {
            // A counted list of two-field entries, consumed and discarded like the security id
            // list above.
            int reasonCount = cursor.ReadCount(2, Resources.Messages.io());
            for (int index = 0; index < reasonCount; index++)
            {
                cursor.Skip(1);
                cursor.Skip(1);
            }
        }

        // The contract record holds identity fields only, and the details record nests it under
        // its own key alongside everything else read above.
        var contract = TwsObject.Of(
            (Resources.Messages.hq(), contractId),
            (Resources.Messages.Hf(), symbol),
            (Resources.Messages.HF(), securityType),
            (Resources.Messages.Hi(), lastTradeDateOrContractMonth),
            (Resources.Messages.iP(), lastTradeDate),
            (Resources.Messages.ip(), strike),
            (Resources.Messages.iQ(), right),
            (Resources.Messages.iq(), multiplier),
            (Resources.Messages.HH(), exchange),
            (Resources.Messages.iR(), primaryExchange),
            (Resources.Messages.HG(), currency),
            (Resources.Messages.Hg(), localSymbol),
            (Resources.Messages.ir(), tradingClass));

        var values = TwsObject.Of(
            (Resources.Messages.iS(), contract),
            (Resources.Messages.@is(), marketName),
            (Resources.Messages.iT(), minTick),
            (Resources.Messages.it(), orderTypes),
            (Resources.Messages.iU(), validExchanges),
            (Resources.Messages.iu(), priceMagnifier),
            (Resources.Messages.iV(), underlyingContractId),
            (Resources.Messages.iv(), longName),
            (Resources.Messages.iW(), contractMonth),
            (Resources.Messages.iw(), industry),
            (Resources.Messages.iX(), category),
            (Resources.Messages.ix(), subcategory),
            (Resources.Messages.iY(), timeZoneId),
            (Resources.Messages.iy(), tradingHours),
            (Resources.Messages.iZ(), liquidHours),
            (Resources.Messages.iz(), evRule),
            (Resources.Messages.JA(), evMultiplier),
            (Resources.Messages.Ja(), aggregateGroup),
            (Resources.Messages.JB(), underlyingSymbol),
            (Resources.Messages.Jb(), underlyingSecurityType),
            (Resources.Messages.JC(), marketRuleIds),
            (Resources.Messages.Hk(), realExpirationDate),
            (Resources.Messages.Jc(), lastTradeTime),
            (Resources.Messages.JD(), stockType),
            (Resources.Messages.Jd(), minSize),
            (Resources.Messages.JE(), sizeIncrement),
            (Resources.Messages.Je(), suggestedSizeIncrement));
        // The payload is the request id followed by the details record.
        DispatchMessage(timestampUtcTicks, Resources.Messages.JF(), [requestId, values]);
    }

    private void ReadExecutionDetails(ref MessageReader cursor, int serverVersion, long timestampUtcTicks)
    {
        // Fields must be read in this order, including the contract decoded by ReadExecutionData
        // in the middle of the message.
        int requestId = cursor.ReadInt();
        int orderId = cursor.ReadInt();
        // Because the cursor is passed by ref, the fields ReadExecutionData consumes are gone from
        // this cursor when it returns, and executionId reads the next field.
        TwsObject contract = ReadExecutionData(ref cursor);
        string executionId = cursor.ReadNext();
        string time = cursor.ReadNext();
        string accountNumber = cursor.ReadNext();
        string exchange = cursor.ReadNext();
        string side = cursor.ReadNext();
        decimal shares = cursor.ReadDecimal();
        double price = cursor.ReadDouble();
        long permanentId = cursor.ReadLong();
        int clientId = cursor.ReadInt();
        int liquidation = cursor.ReadInt();
        decimal cumulativeQuantity = cursor.ReadDecimal();
        double averagePrice = cursor.ReadDouble();
        string orderReference = cursor.ReadNext();
        string evRule = cursor.ReadNext();
        double evMultiplier = cursor.ReadDouble();
        string modelCode = cursor.ReadNext();
        int lastLiquidity = cursor.ReadInt();
        // The && short-circuits, so on servers below MessageCode178 no field is consumed and the
        // flag is false.
        bool pendingPriceRevision = serverVersion >= MessageCode178 && cursor.ReadBool();
        // On servers below ServerVersion198 the submitter gets the Resources.Messages.cl() default
        // without a read.
        string submitter = serverVersion >= ServerVersion198 ? cursor.ReadNext() : Resources.Messages.cl();

        var values = TwsObject.Of(
            (Resources.Messages.bD(), orderId),
            (Resources.Messages.hX(), executionId),
            (Resources.Messages.hy(), time),
            (Resources.Messages.hw(), accountNumber),
            (Resources.Messages.HH(), exchange),
            (Resources.Messages.bI(), side),
            (Resources.Messages.hx(), shares),
            (Resources.Messages.hY(), price),
            (Resources.Messages.hQ(), permanentId),
            (Resources.Messages.HU(), clientId),
            (Resources.Messages.Jf(), liquidation),
            (Resources.Messages.hZ(), cumulativeQuantity),
            (Resources.Messages.hz(), averagePrice),
            (Resources.Messages.Hu(), orderReference),
            (Resources.Messages.iz(), evRule),
            (Resources.Messages.JA(), evMultiplier),
            (Resources.Messages.JG(), modelCode),
            (Resources.Messages.Jg(), lastLiquidity),
            (Resources.Messages.JH(), pendingPriceRevision),
            (Resources.Messages.Jh(), submitter));
        // The contract travels as its own payload element, separate from the execution record.
        DispatchMessage(timestampUtcTicks, Resources.Messages.cH(), [requestId, contract, values]);
    }

    private void ReadPortfolioUpdate(ref MessageReader cursor, int serverVersion, long timestampUtcTicks)
    {
        int requestId = cursor.ReadInt();
        // These dates are dispatched only for servers below MessageCode196, and only those servers
        // send them ahead of the bar count.
        string startDate = Resources.Messages.cl();
        string endDate = Resources.Messages.cl();

        if (serverVersion < MessageCode196)
        {
            startDate = cursor.ReadNext();
            endDate = cursor.ReadNext();
        }

        // Each bar consumes eight fields, the same number passed to ReadCount.
        int count = cursor.ReadCount(8, Resources.Messages.JI());
        for (int index = 0; index < count; index++)
        {
            string date = cursor.ReadNext();
            double open = cursor.ReadDouble();
            double high = cursor.ReadDouble();
            double low = cursor.ReadDouble();
            double close = cursor.ReadDouble();
            decimal volume = cursor.ReadDecimal();
            decimal weightedAveragePrice = cursor.ReadDecimal();
            int barCount = cursor.ReadInt();

            var values = TwsObject.Of(
                (Resources.Messages.hy(), date),
                (Resources.Messages.Ji(), open),
                (Resources.Messages.JJ(), high),
                (Resources.Messages.Jj(), low),
                (Resources.Messages.JK(), close),
                (Resources.Messages.Cc(), volume),
                (Resources.Messages.Jk(), weightedAveragePrice),
                (Resources.Messages.JL(), barCount));
            // One message is dispatched per bar, so a count of 0 produces no bar messages, and
            // only the trailing date message when the server is old enough to send it.
            DispatchMessage(timestampUtcTicks, Resources.Messages.Jl(), [requestId, values]);
        }

        if (serverVersion < MessageCode196)
        {
            // On older servers a closing message carrying the request id and the date range
            // follows the last bar.
            DispatchMessage(timestampUtcTicks, Resources.Messages.iL(), [requestId, startDate, endDate]);
        }
    }

    private void ReadScannerData(ref MessageReader cursor, long timestampUtcTicks)
    {
        // The leading field is discarded, and executionId is the first value kept.
        cursor.Skip(1);
        string executionId = cursor.ReadNext();
        // Commission, realized P&L and yield go through ReadDoubleOrMax, unlike the plain ReadInt
        // for the redemption date.
        double commission = cursor.ReadDoubleOrMax();
        string currency = cursor.ReadNext();
        double realizedPnl = cursor.ReadDoubleOrMax();
        double bondYield = cursor.ReadDoubleOrMax();
        int yieldRedemptionDate = cursor.ReadInt();

        var values = TwsObject.Of(
            (Resources.Messages.hX(), executionId),
            (Resources.Messages.IA(), commission),
            (Resources.Messages.Ia(), commission),
            (Resources.Messages.HG(), currency),
            (Resources.Messages.JM(), realizedPnl),
            (Resources.Messages.Jm(), bondYield),
            (Resources.Messages.JN(), yieldRedemptionDate));
        DispatchMessage(timestampUtcTicks, Resources.Messages.hL(), [values]);
    }

    private void ReadFundamentalData(ref MessageReader cursor, long timestampUtcTicks)
    {
        // The first field is discarded before the request id.
        cursor.Skip(1);
        int requestId = cursor.ReadInt();
        string account = cursor.ReadNext();
        TwsObject contract = ReadExecutionData(ref cursor);
        decimal position = cursor.ReadDecimal();
        double averageCost = cursor.ReadDouble();
        string modelCode = cursor.ReadNext();
        // The payload order differs from the read order, with modelCode placed before the
        // contract, so consumers depend on this array order rather than on wire order.
        DispatchMessage(timestampUtcTicks, Resources.Messages.Jn(), [requestId, account, modelCode, contract, position, averageCost]);
    }

    private void ReadTickByTick(ref MessageReader cursor, int serverVersion, long timestampUtcTicks)
    {
        int requestId = cursor.ReadInt();
        // Each entry carries at least five fixed fields plus a type count, which makes 6; newer
        // servers add description and issuerId, raising it to 8.
        int minimumFields = serverVersion < ContractDetailsVersion ? 6 : 8;
        TwsObject[] values = new TwsObject[cursor.ReadCount(minimumFields, Resources.Messages.JO())];
        for (int index = 0; index < values.Length; index++)
        {
            int contractId = cursor.ReadInt();
            string symbol = cursor.ReadNext();
            string securityType = cursor.ReadNext();
            string primaryExchange = cursor.ReadNext();
            string currency = cursor.ReadNext();
            // A nested counted list of single-field strings is read inside each entry, so one
            // entry's length depends on this count.
            string[] derivativeSecurityTypes = new string[cursor.ReadCount(1, Resources.Messages.Jo())];
            for (int typeIndex = 0; typeIndex < derivativeSecurityTypes.Length; typeIndex++)
            {
                derivativeSecurityTypes[typeIndex] = cursor.ReadNext();
            }

            // Servers below ContractDetailsVersion do not send these two fields, so the defaults
            // stay in the contract record.
            string description = Resources.Messages.cl();
            string issuerId = Resources.Messages.cl();
            if (serverVersion >= ContractDetailsVersion)
            {
                description = cursor.ReadNext();
                issuerId = cursor.ReadNext();
            }

            var contract = TwsObject.Of(
                (Resources.Messages.hq(), contractId),
                (Resources.Messages.Hf(), symbol),
                (Resources.Messages.HF(), securityType),
                (Resources.Messages.iR(), primaryExchange),
                (Resources.Messages.HG(), currency),
                (Resources.Messages.JP(), description),
                (Resources.Messages.Jp(), issuerId));
            values[index] = TwsObject.Of(
                (Resources.Messages.iS(), contract),
                (Resources.Messages.JQ(), derivativeSecurityTypes));
        }

        DispatchMessage(timestampUtcTicks, Resources.Messages.Jq(), [requestId, values]);
    }

    private void ReadHistogramData(ref MessageReader cursor, long timestampUtcTicks)
    {
        int requestId = cursor.ReadInt();
        // Each entry is exactly two doubles, matching the 2 given to ReadCount.
        TwsObject[] values = new TwsObject[cursor.ReadCount(2, Resources.Messages.JR())];
        for (int index = 0; index < values.Length; index++)
        {
            // C# evaluates the tuple arguments left to right, so the first double read is stored
            // under the first key and the second under the second.
            values[index] = TwsObject.Of(
                (Resources.Messages.Jr(), cursor.ReadDouble()),
                (Resources.Messages.JS(), cursor.ReadDouble()));
        }

        DispatchMessage(timestampUtcTicks, Resources.Messages.Js(), [requestId, values]);
    }

    private void ReadCompletedOrder(ref MessageReader cursor, long timestampUtcTicks)
    {
        int requestId = cursor.ReadInt();
        int tickType = cursor.ReadInt();
        long time = cursor.ReadLong();

        // Only tick types 1 to 4 are decoded; any other value dispatches nothing and leaves the
        // remaining fields of the message unread.
        switch (tickType)
        {
            case 1:
            case 2:
            {
                double price = cursor.ReadDouble();
                decimal size = cursor.ReadDecimal();
                // Bit 0 sets the first flag and bit 1 the second; for example mask 2 gives false
                // then true, and mask 3 sets both.
                int mask = cursor.ReadInt();
                var attributes = TwsObject.Of(
                    (Resources.Messages.im(), (mask & 1) != 0),
                    (Resources.Messages.JT(), (mask & 2) != 0));
                string exchange = cursor.ReadNext();
                string specialConditions = cursor.ReadNext();
                // Types 1 and 2 share one layout, and tickType is included in the payload so
                // consumers can tell them apart.
                DispatchMessage(timestampUtcTicks, Resources.Messages.hj(), [requestId, tickType, time, price, size, attributes, exchange, specialConditions]);
                break;
            }
            case 3:
            {
                double bidPrice = cursor.ReadDouble();
                double askPrice = cursor.ReadDouble();
                decimal bidSize = cursor.ReadDecimal();
                decimal askSize = cursor.ReadDecimal();
                // The mask uses the same two low bits as above, but maps them to the bid/ask
                // attribute keys.
                int mask = cursor.ReadInt();
                var attributes = TwsObject.Of(
                    (Resources.Messages.Jt(), (mask & 1) != 0),
                    (Resources.Messages.JU(), (mask & 2) != 0));
                DispatchMessage(timestampUtcTicks, Resources.Messages.Ju(), [requestId, time, bidPrice, askPrice, bidSize, askSize, attributes]);
                break;
            }
            case 4:
            {
                double midPoint = cursor.ReadDouble();
                // A midpoint tick carries only one price after the common request id, type and
                // time fields.
                DispatchMessage(timestampUtcTicks, Resources.Messages.JV(), [requestId, time, midPoint]);
                break;
            }
        }
    }
}
