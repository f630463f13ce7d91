/*
 * Static helpers that serialize outgoing requests into a MessageWriter. Most write one or two
 * leading integer codes, the request id and then the contract through WriteContract. After that
 * they add request-specific fields read from loosely typed objects through GetString, GetInt,
 * GetBool and GetList, with defaults used by the Int and Bool getters. The order of the Write
 * calls is the message layout, so moving or dropping one shifts every field after it. Some fields
 * depend on serverVersion, and some only appear when a contract field has a certain value.
 */
using System;
using System.Collections.Generic;

namespace WELVORO.InteractiveBrokers
{
    public sealed partial class InteractiveBrokersTwsSocketTransport
    {
        private static void WriteContractFields(MessageWriter writer, int requestId, object contract, int serverVersion)
        {
            writer.WriteInt(9);
            writer.WriteInt(8);
            writer.WriteInt(requestId);
            WriteContract(writer, contract);
            writer.WriteBool(GetBool(contract, FieldCodes.KP(), false));
            writer.WriteString(GetString(contract, FieldCodes.Kp()));
            writer.WriteString(GetString(contract, FieldCodes.KQ()));
            // Only servers at or above ContractDetailsVersion get this last string, so for older
            // servers the message ends after the previous field.
            if (serverVersion >= ContractDetailsVersion)
            {
                writer.WriteString(GetString(contract, FieldCodes.Jp()));
            }
        }

        private static void WriteScanFilter(MessageWriter writer, int requestId, object filter, int serverVersion)
        {
            writer.WriteInt(7);
            writer.WriteInt(3);
            writer.WriteInt(requestId);
            writer.WriteInt(GetInt(filter, FieldCodes.HU(), 0));
            writer.WriteString(GetString(filter, FieldCodes.Kq()));
            writer.WriteString(GetString(filter, FieldCodes.hy()));
            writer.WriteString(GetString(filter, FieldCodes.Hf()));
            writer.WriteString(GetString(filter, FieldCodes.HF()));
            writer.WriteString(GetString(filter, FieldCodes.HH()));
            writer.WriteString(GetString(filter, FieldCodes.bI()));
            // Below MessageCode200 the message ends after the six strings, and the nullable int
            // and the date list are not sent at all.
            if (serverVersion < MessageCode200)
            {
                return;
            }
            writer.WriteNullableInt(GetNullableInt(filter, FieldCodes.KR()));
            List<object> dates = GetList(filter, FieldCodes.Kr());
            // The count goes before the items so the receiver knows how many follow. An empty list
            // writes only 0, and each item passes through ConvertToInt.
            writer.WriteInt(dates.Count);
            foreach (object date in dates)
            {
                writer.WriteInt(ConvertToInt(date));
            }
        }

        private static void WriteMarketDataRequest(MessageWriter writer, int requestId, object contract, string genericTickList, bool snapshot, bool regulatorySnapshot, object mktDataOptions)
        {
            writer.WriteInt(1);
            writer.WriteInt(MarketDataFieldCount);
            writer.WriteInt(requestId);
            WriteContract(writer, contract);
            // The match is ordinal, so it is exact and case-sensitive. If it fails, no leg count
            // is written at all, not even a zero.
            if (string.Equals(GetString(contract, FieldCodes.HF()), FieldCodes.KS(), StringComparison.Ordinal))
            {
                List<object> legs = GetList(contract, FieldCodes.Ks());
                writer.WriteInt(legs.Count);
                foreach (object leg in legs)
                {
                    writer.WriteInt(GetInt(leg, FieldCodes.hq(), 0));
                    writer.WriteInt(GetInt(leg, FieldCodes.KT(), 0));
                    writer.WriteString(GetString(leg, FieldCodes.HV()));
                    writer.WriteString(GetString(leg, FieldCodes.HH()));
                }
            }
            // This member is read raw through ValueReader.ReadMember rather than a typed getter,
            // and WriteOptional decides how it is written.
            WriteOptional(writer, global::Trading.ValueReader.ReadMember(contract, FieldCodes.Kt()));
            writer.WriteString(genericTickList);
            writer.WriteBool(snapshot);
            writer.WriteBool(regulatorySnapshot);
            writer.WriteValue(mktDataOptions);
        }

        private static void WriteHistoricalDataRequest(MessageWriter writer, int requestId, object contract, string endDateTime, string duration, string barSize, string whatToShow, bool useRegularTradingHours, int formatDate, bool keepUpToDate, object chartOptions)
        {
            // Only one leading integer is written before the request id here, unlike the market
            // data and scanner writers, which write two.
            writer.WriteInt(HistoricalDataMessageId);
            writer.WriteInt(requestId);
            WriteContract(writer, contract);
            writer.WriteBool(GetBool(contract, FieldCodes.KP(), false));
            writer.WriteString(endDateTime);
            // Bar size is written before duration, which is the reverse of the parameter order.
            writer.WriteString(barSize);
            writer.WriteString(duration);
            writer.WriteBool(useRegularTradingHours);
            writer.WriteString(whatToShow);
            writer.WriteInt(formatDate);
            // The same conditional legs block as in WriteMarketDataRequest, but here it comes
            // after formatDate instead of right after the contract.
            if (string.Equals(GetString(contract, FieldCodes.HF()), FieldCodes.KS(), StringComparison.Ordinal))
            {
                List<object> legs = GetList(contract, FieldCodes.Ks());
                writer.WriteInt(legs.Count);
                foreach (object leg in legs)
                {
                    writer.WriteInt(GetInt(leg, FieldCodes.hq(), 0));
                    writer.WriteInt(GetInt(leg, FieldCodes.KT(), 0));
                    writer.WriteString(GetString(leg, FieldCodes.HV()));
                    writer.WriteString(GetString(leg, FieldCodes.HH()));
                }
            }
            writer.WriteBool(keepUpToDate);
            writer.WriteValue(chartOptions);
        }

        private static void WriteSimpleRequestWithFlag(MessageWriter writer, int requestId, object contract, string text, int value, bool flag)
        {
            // The layout is the code, the request id, the contract, then the text, value and flag
            // in the order of the parameters.
            writer.WriteInt(MessageCode97);
            writer.WriteInt(requestId);
            WriteContract(writer, contract);
            writer.WriteString(text);
            writer.WriteInt(value);
            writer.WriteBool(flag);
        }
    }
}
