/*
 * Turns rows read from SQLite into audit DTOs and broker and operation records, totals realized
 * PnL per strategy run, and checks requests that prepare an authoritative operation. Every column
 * name comes from a Localization.Messages call, so the mappers depend on those calls matching the
 * query's column names. LoadPnlTotalsByRun produces the per-run sums that MapStrategyRunAudit
 * accepts as a separate argument instead of reading from the row. ValidatePrepareRequest checks a
 * request on its own. EnsureRecordMatchesRequest compares a stored AuthoritativeOperationRecord
 * with a request field by field and throws on any difference.
 */
using System;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradeAuditStore
{
    /// <summary>
    /// Maps the reader's current row into one trade audit event. Columns read with GetString or
    /// GetInt64 are required by this mapping. The optional properties go through the ReadNullable
    /// and ReadNullableDecimalColumn helpers, and the event time goes through ReadDateTime.
    /// </summary>
    private static WELVORO.Api.Models.LiveTradeAuditEventDto MapAuditEvent(
        Microsoft.Data.Sqlite.SqliteDataReader reader) =>
        new()
        {
            EventId = reader.GetString(reader.GetOrdinal(Localization.Messages.aFF())),
            StrategyRunId = reader.GetString(reader.GetOrdinal(Localization.Messages.aDB())),
            SessionId = reader.GetString(reader.GetOrdinal(Localization.Messages.aDe())),
            PortfolioId = ReadNullableString(reader, Localization.Messages.aDi()),
            EventType = reader.GetString(reader.GetOrdinal(Localization.Messages.aFf())),
            EventTimeUtc = ReadDateTime(reader, Localization.Messages.adE()),
            Instrument = reader.GetString(reader.GetOrdinal(Localization.Messages.adA())),
            Direction = ReadNullableString(reader, Localization.Messages.np()),
            WelvoroTradeId = reader.GetInt64(reader.GetOrdinal(Localization.Messages.adB())),
            WelvoroOrderId = ReadNullableInt64(reader, Localization.Messages.aFG()),
            CTraderOrderId = ReadNullableInt64(reader, Localization.Messages.aFD()),
            CTraderPositionId = ReadNullableInt64(reader, Localization.Messages.aFd()),
            CTraderTradeId = ReadNullableString(reader, Localization.Messages.aFE()),
            BrokerLabel = ReadNullableString(reader, Localization.Messages.adb()),
            QuantityLots = ReadNullableDecimalColumn(reader, Localization.Messages.adC()),
            VolumeUnits = ReadNullableInt64(reader, Localization.Messages.adc()),
            EntryPrice = ReadNullableDecimalColumn(reader, Localization.Messages.@add()),
            ExitPrice = ReadNullableDecimalColumn(reader, Localization.Messages.adD()),
            StopLoss = ReadNullableDecimalColumn(reader, Localization.Messages.aFH()),
            TargetPrice = ReadNullableDecimalColumn(reader, Localization.Messages.aFh()),
            PnlAmount = ReadNullableDecimalColumn(reader, Localization.Messages.aFI()),
            PnlCurrency = ReadNullableString(reader, Localization.Messages.aFi()),
            BrokerError = ReadNullableString(reader, Localization.Messages.aFJ()),
            MetadataJson = ReadNullableString(reader, Localization.Messages.aDz())
        };

    /// <summary>
    /// The realized PnL is not read from the row; the caller passes it in, so a total computed
    /// elsewhere can be attached. The dictionary from LoadPnlTotalsByRun is one such source.
    /// </summary>
    private static WELVORO.Api.Models.LiveStrategyRunAuditDto MapStrategyRunAudit(
        Microsoft.Data.Sqlite.SqliteDataReader reader,
        bool includeStrategyCode,
        decimal realizedPnl) =>
        new()
        {
            StrategyRunId = reader.GetString(reader.GetOrdinal(Localization.Messages.aDB())),
            SessionId = reader.GetString(reader.GetOrdinal(Localization.Messages.aDe())),
            PortfolioId = ReadNullableString(reader, Localization.Messages.aDi()),
            Algorithm = reader.GetString(reader.GetOrdinal(Localization.Messages.aDg())),
            Symbol = reader.GetString(reader.GetOrdinal(Localization.Messages.JL())),
            DataResolution = reader.GetString(reader.GetOrdinal(Localization.Messages.aex())),
            AccountId = reader.GetInt64(reader.GetOrdinal(Localization.Messages.aDN())),
            AccountCode = ReadNullableString(reader, Localization.Messages.aDm()),
            IsDemo = reader.GetInt64(reader.GetOrdinal(Localization.Messages.aDn())) == 1,
            RunOn = ReadNullableString(reader, Localization.Messages.aDH()),
            Status = reader.GetString(reader.GetOrdinal(Localization.Messages.im())),
            StartedAtUtc = ReadDateTime(reader, Localization.Messages.aDu()),
            WarmupCompletedAtUtc = ParseNullableDateTime(
                ReadNullableString(reader, Localization.Messages.aDF())),
            CompletedAtUtc = ParseNullableDateTime(
                ReadNullableString(reader, Localization.Messages.aDf())),
            Error = ReadNullableString(reader, Localization.Messages.ir()),
            ParametersJson = reader.GetString(reader.GetOrdinal(Localization.Messages.aey())),
            RequestJson = NormalizeRequestJson(ReadNullableString(reader, Localization.Messages.aDh())),
            StrategyCode = includeStrategyCode ? ReadNullableString(reader, Localization.Messages.aeZ()) : null,
            StrategyCodePath = ReadNullableString(reader, Localization.Messages.aez()),
            StrategyCodeHash = ReadNullableString(reader, Localization.Messages.aFA()),
            RecoveredFromRunId = ReadNullableString(reader, Localization.Messages.aDt()),
            RecoveredPositionCount = ReadNullableInt32Column(reader, Localization.Messages.aFb()),
            RecoveredOrderCount = ReadNullableInt32Column(reader, Localization.Messages.aFC()),
            TradeEventCount = ReadInt32Column(reader, Localization.Messages.aGD()),
            RealizedPnl = realizedPnl,
            PnlCurrency = ReadNullableString(reader, Localization.Messages.aFi())
        };

    /// <summary>
    /// Sums the PnL column per strategy run id. A blank or null strategyRunId selects the
    /// unfiltered query; any other value selects the filtered query and binds the id.
    /// </summary>
    private static System.Collections.Generic.Dictionary<string, decimal> LoadPnlTotalsByRun(
        Microsoft.Data.Sqlite.SqliteConnection connection,
        string strategyRunId)
    {
        using var command = connection.CreateCommand();
        command.CommandText = string.IsNullOrWhiteSpace(
            strategyRunId) ? Localization.Messages.aGE() : Localization.Messages.aGd();
        // The parameter is bound only for the filtered query, so the two query texts have to agree
        // with this split.
        if (!string.IsNullOrWhiteSpace(strategyRunId))
        {
            command.Parameters.AddWithValue(
                Localization.Messages.aCs(),
                strategyRunId);
        }
        // Ordinal comparison makes the run-id keys case-sensitive, so "Run1" and "run1" are
        // totalled separately.
        var values = new System.Collections.Generic.Dictionary
            <string, decimal>(
            System.StringComparer.Ordinal);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var runId = reader.GetString(
                reader.GetOrdinal(Localization.Messages.aDB()));
            var pnl = ReadNullableDecimalColumn(reader, Localization.Messages.aFI());
            // Rows with a null PnL are skipped. A run whose rows are all null never gets a key, so
            // callers get no entry for it rather than a zero.
            if (pnl is not null)
            {
                // Adds to the running total or starts one. Rows (r1, 5), (r1, null) and (r1, -2)
                // leave r1 at 3.
                values[runId] = values.TryGetValue(
                    runId,
                    out var total)
                    ? total + pnl.Value
                    : pnl.Value;
            }
        }
        return values;
    }

    /// <summary>
    /// Builds a broker deal projection record from the current row, validating its state text
    /// before anything else is read.
    /// </summary>
    private static BrokerDealProjectionRecord MapBrokerDealProjection(
        Microsoft.Data.Sqlite.SqliteDataReader reader)
    {
        var stateText = reader.GetString(
            reader.GetOrdinal(Localization.Messages.hb()));
        // Parsing is case-sensitive. IsDefined is checked too because Enum.TryParse also accepts
        // numeric text such as "42", which would otherwise yield a value outside the enum's named
        // members.
        if (!Enum.TryParse(stateText, false, out BrokerDealProjectionState state) ||
            !Enum.IsDefined(state))
        {
            // An unknown state stops the mapping with InvalidDataException, and the raw text is
            // placed in the message.
            throw new System.IO.InvalidDataException(
                Localization.Messages.aGL() + stateText + Localization.Messages.CL());
        }
        return new BrokerDealProjectionRecord(
            reader.GetString(reader.GetOrdinal(Localization.Messages.aGg())),
            reader.GetString(reader.GetOrdinal(Localization.Messages.KS())),
            reader.GetString(reader.GetOrdinal(Localization.Messages.aGH())),
            reader.GetInt64(reader.GetOrdinal(Localization.Messages.aGl())),
            reader.GetString(reader.GetOrdinal(Localization.Messages.aGM())),
            ReadBytes(reader, Localization.Messages.aGJ()),
            reader.IsDBNull(reader.GetOrdinal(Localization.Messages.aGi()))
                ? null
                : (byte[])reader[Localization.Messages.aGi()],
            ReadNullableString(reader, Localization.Messages.aGh()),
            ReadNullableInt64(reader, Localization.Messages.aGm()),
            ReadNullableString(reader, Localization.Messages.aGN()),
            state,
            ParseNullableDateTime(
                ReadNullableString(reader, Localization.Messages.aFa())),
            ParseNullableDateTime(
                ReadNullableString(reader, Localization.Messages.aFB())),
            ParseNullableDateTime(
                ReadNullableString(reader, Localization.Messages.aDf())));
    }

    /// <summary>
    /// Maps an authoritative operation row. It uses the same state check as the broker deal
    /// mapping: case-sensitive parsing plus IsDefined, then InvalidDataException carrying the raw
    /// text.
    /// </summary>
    private static AuthoritativeOperationRecord MapAuthoritativeOperation(
        Microsoft.Data.Sqlite.SqliteDataReader reader)
    {
        var stateText = reader.GetString(
            reader.GetOrdinal(Localization.Messages.hb()));
        if (!Enum.TryParse(stateText, false,
            out AuthoritativeOperationState state) ||
            !Enum.IsDefined(state))
        {
            throw new System.IO.InvalidDataException(
                Localization.Messages.aGn() + stateText + Localization.Messages.CL());
        }
        return new AuthoritativeOperationRecord(
            reader.GetString(
                reader.GetOrdinal(Localization.Messages.aGG())),
            ReadBytes(reader, Localization.Messages.aGO()),
            reader.GetString(reader.GetOrdinal(Localization.Messages.aGg())),
            reader.GetString(reader.GetOrdinal(Localization.Messages.KS())),
            reader.GetString(reader.GetOrdinal(Localization.Messages.aGH())),
            reader.GetString(reader.GetOrdinal(Localization.Messages.aGo())),
            reader.GetString(reader.GetOrdinal(Localization.Messages.aGM())),
            ReadNullableInt64(reader, Localization.Messages.aGP()),
            ReadNullableDecimalColumn(reader, Localization.Messages.aGp()),
            ParseNullableDateTime(
                ReadNullableString(reader, Localization.Messages.aGQ())),
            ReadDateTime(reader, Localization.Messages.adE()),
            reader.GetInt64(reader.GetOrdinal(Localization.Messages.aGq())),
            reader.GetInt64(reader.GetOrdinal(Localization.Messages.aGR())),
            ReadBytes(reader, Localization.Messages.aGr()),
            ReadBytes(reader, Localization.Messages.aGS()),
            reader.GetString(
                reader.GetOrdinal(Localization.Messages.aGs())),
            state,
            ReadNullableString(reader, Localization.Messages.aGT()),
            ReadOptionalValue(reader, Localization.Messages.aGt()),
            ReadDateTime(reader, Localization.Messages.aFa()),
            ReadDateTime(reader, Localization.Messages.aFB()));
    }

    /// <summary>
    /// Accepts a stored record only when every listed field equals the request's. Hash arrays are
    /// compared by content with SequenceEqual, because == on arrays compares references. Decimal ==
    /// compares numeric value, so 1.0 equals 1.00. DateTime == compares ticks and ignores Kind. Two
    /// nulls in a nullable pair count as equal. OperationId is not part of the comparison; it
    /// appears only in the exception message.
    /// </summary>
    private static void EnsureRecordMatchesRequest(
        AuthoritativeOperationRecord record,
        AuthoritativeOperationPrepareRequest request)
    {
        if (record.PayloadSha256.SequenceEqual(request.PayloadSha256) &&
            record.OperationKind == request.OperationKind &&
            record.ProviderId == request.ProviderId &&
            record.Environment == request.Environment &&
            record.BrokerAccountId == request.BrokerAccountId &&
            record.PayloadJson == request.PayloadJson &&
            record.NativePreRevision == request.NativePreRevision &&
            record.NativePostRevision == request.NativePostRevision &&
            record.PreStateSha256.SequenceEqual(request.PreStateSha256) &&
            record.PostStateSha256.SequenceEqual(request.PostStateSha256) &&
            record.AccountCurrency == request.AccountCurrency &&
            record.ResultingAccountBalance == request.ResultingAccountBalance &&
            record.BalanceEventTimeUtc == request.BalanceEventTimeUtc &&
            record.BalanceVersion == request.BalanceVersion &&
            record.EventTimeUtc == request.EventTimeUtc)
        {
            return;
        }
        throw new System.IO.InvalidDataException(
            Localization.Messages.adh() + request.OperationId +
            Localization.Messages.aGZ());
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure throws, so a request with several problems
    /// reports only the earliest one.
    /// </summary>
    private static void ValidatePrepareRequest(
        AuthoritativeOperationPrepareRequest request)
    {
        ValidateIdentifier(request.OperationId, Localization.Messages.agL());
        ValidateSha256(request.PayloadSha256, Localization.Messages.agl());
        ValidateBrokerScope(
            request.ProviderId,
            request.Environment,
            request.BrokerAccountId);
        ValidateOperationKind(
            request.OperationKind,
            Localization.Messages.agM());
        // The currency must be exactly three uppercase ASCII letters. "usd", "EURO" and "US1" are
        // all rejected.
        if (request.AccountCurrency.Length != 3 ||
            request.AccountCurrency.Any(
                character =>
                character is < 'A' or > 'Z'))
        {
            throw new System.ArgumentException(
                Localization.Messages.agm(),
                Localization.Messages.mJ());
        }
        // Negative balance versions are rejected here. Zero passes this check, although the
        // provider-specific rule below requires a positive version.
        if (request.BalanceVersion.HasValue &&
            request.BalanceVersion.Value < 0)
        {
            throw new System.ArgumentOutOfRangeException(
                Localization.Messages.agN());
        }
        // The three balance fields are all-or-none. A version with no resulting balance or no
        // balance event time is rejected, while leaving all three unset is allowed.
        if ((request.BalanceVersion.HasValue ||
             request.ResultingAccountBalance.HasValue ||
             request.BalanceEventTimeUtc.HasValue) &&
            (!request.BalanceVersion.HasValue ||
             !request.ResultingAccountBalance.HasValue ||
             !request.BalanceEventTimeUtc.HasValue))
        {
            throw new System.ArgumentException(
                Localization.Messages.agn());
        }
        // Kind must be Utc. A DateTime whose value happens to be UTC but has Kind Unspecified is
        // still rejected.
        if (request.BalanceEventTimeUtc.HasValue &&
            request.BalanceEventTimeUtc.Value.Kind !=
            System.DateTimeKind.Utc)
        {
            throw new System.ArgumentException(
                Localization.Messages.agO(),
                Localization.Messages.ago());
        }
        // For the provider whose id matches this Localization.Messages value, ignoring case,
        // balance data is mandatory and the version must be at least 1.
        if (string.Equals(
            request.ProviderId,
            Localization.Messages.mB(),
            System.StringComparison.OrdinalIgnoreCase) &&
            (!request.BalanceVersion.HasValue ||
             request.BalanceVersion.Value <= 0 ||
             !request.ResultingAccountBalance.HasValue ||
             !request.BalanceEventTimeUtc.HasValue))
        {
            throw new System.ArgumentException(
                Localization.Messages.agP());
        }
        if (request.EventTimeUtc.Kind !=
            System.DateTimeKind.Utc)
        {
            throw new System.ArgumentException(
                Localization.Messages.agp(),
                Localization.Messages.agQ());
        }
        // The post revision must be exactly one more than the pre revision: pre 7 with post 8
        // passes, post 9 fails. Excluding long.MaxValue keeps pre + 1 from wrapping.
        if (request.NativePreRevision < 0 ||
            request.NativePreRevision == long.MaxValue ||
            request.NativePostRevision != request.NativePreRevision + 1)
        {
            throw new System.ArgumentException(
                Localization.Messages.agq());
        }
        ValidateSha256(
            request.PreStateSha256,
            Localization.Messages.agR());
        ValidateSha256(
            request.PostStateSha256,
            Localization.Messages.agr());
        // Identical pre and post state hashes are rejected, so a prepared operation has to record
        // a change of state.
        if (request.PreStateSha256.SequenceEqual(
            request.PostStateSha256))
        {
            throw new System.ArgumentException(
                Localization.Messages.agS());
        }
        // The payload length bound is checked before ValidatePayloadHash runs. An oversized
        // payload fails here and never reaches the hash comparison.
        ValidateBoundedText(
            request.PayloadJson,
            1_048_576,
            Localization.Messages.ags());
        ValidatePayloadHash(
            request.PayloadJson,
            request.PayloadSha256,
            Localization.Messages.ags(),
            Localization.Messages.agl());
    }
}
