/*
 * Declares a public record for one balance change, carrying its operation id and kind, version,
 * delta, previous and resulting balance, event time and the source deposit/withdraw or deal, plus
 * a static class with a private sign check for cash operations and a private entry record.
 */
using System.Buffers;
using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

public sealed record CTraderAuthoritativeBalanceMutation(string OperationId,
    string OperationKind,
    long BalanceVersion,
    decimal BalanceDelta,
    decimal ResultingBalance,
    decimal PreviousBalance,
    DateTime EventTimeUtc,
    ProtoOADepositWithdraw? DepositWithdraw,
    ProtoOADeal? Deal);

public static class CTraderAuthoritativeBalanceSequence
{
    private static void ValidateNumeric(ProtoOADepositWithdraw deposit, decimal balanceDelta)
    {
        var operationType = deposit.OperationType.ToString();
        // A zero delta fails for both kinds, and a delta of +50 on a WITHDRAW-prefixed type throws
        // here.
        if ((operationType.StartsWith("DEPOSIT", StringComparison.Ordinal)
                && balanceDelta <= decimal.Zero)
            || (operationType.StartsWith("WITHDRAW", StringComparison.Ordinal)
                && balanceDelta >= decimal.Zero))
        {
            var message = $"cTrader cash operation Deposit[{deposit.BalanceHistoryId}] {operationType} has balance delta {balanceDelta:G}.";
            throw new InvalidDataException(message);
        }

        // Types matching neither prefix skip the sign test above and are rejected here, whatever
        // their delta.
        if (!operationType.StartsWith("DEPOSIT", StringComparison.Ordinal)
            && !operationType.StartsWith("WITHDRAW", StringComparison.Ordinal))
        {
            var message = $"cTrader cash operation Deposit[{deposit.BalanceHistoryId}] has unsupported type {operationType}.";
            throw new InvalidDataException(message);
        }
    }

    private sealed record BalanceMutationEntry(string Symbol,
        string TradeSide,
        long BalanceHistoryId,
        decimal Delta,
        decimal ResultingBalance,
        DateTime ExecutionTime,
        ProtoOADepositWithdraw? DepositWithdraw,
        ProtoOADeal? Deal);
}
