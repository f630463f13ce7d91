using System;

namespace WELVORO.Engine.Native;

/// <summary>
/// Provides metadata and trading date range information from an AMMB sequence's footer section.
/// </summary>
/// <param name="IsValid">The flag indicates whether the sequence has a valid signature.</param>
/// <param name="Version">The sequence version.</param>
/// <param name="RecordType">The type of records in the sequence.</param>
/// <param name="TimeframeType">The type of timeframe.</param>
/// <param name="PriceDivisor">The value by which all price values (Open, High, Low and Close) are divided by.</param>
/// <param name="TimezoneId">The IANA timezone identifier.</param>
/// <param name="RecordCount">The total number of records in the sequence.</param>
/// <param name="StartDate">Provides the start date of trading. Calendar Date for daily sequence, UTC Date for intraday sequence. When there is no record this value is to be <c>null</c>.</param>
/// <param name="EndDate">Provides the end date of trading. Calendar Date for daily sequence, UTC Date for intraday sequence. When there is no record this value is to be <c>null</c>.</param>
public readonly record struct NativeAmmbMetadata(
    bool IsValid,
    ushort Version,
    NativeAmmbRecordType RecordType,
    NativeAmmbTimeframeType TimeframeType,
    uint PriceDivisor,
    string TimezoneId,
    uint RecordCount,
    DateOnly? StartDate,
    DateOnly? EndDate);
