using Microsoft.Data.Sqlite;
using static Localization.Messages;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradeAuditStore
{
    /// <summary>
    /// Resolves the oldest server recovery checkpoint attached to the current run chain.
    /// </summary>
    /// <param name="strategyRunId">Caller-supplied current run id.</param>
    /// <returns>Oldest recovery checkpoint date plus the run ids found along the chain.</returns>
    public (DateTime? RecoveryCheckpointAtUtc, HashSet<string> ChainRunIds) GetRecoveryChainContext(string strategyRunId)
    {
        // A blank id gives an empty result without opening a connection.
        if (string.IsNullOrWhiteSpace(strategyRunId))
        {
            return (null, new HashSet<string>());
        }

        using var connection = OpenConnection();
        DateTime? oldestRecoveryCheckpointAt = null;
        var chainRunIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var currentRunId = strategyRunId;
        var visited = new HashSet<string>(StringComparer.Ordinal);

        // The visited set stops the walk if the links ever form a cycle, such as A to B to A. It
        // uses Ordinal comparison, so ids that differ only in case are each visited, though
        // chainRunIds merges them.
        while (!string.IsNullOrWhiteSpace(currentRunId) && visited.Add(currentRunId))
        {
            using var command = connection.CreateCommand();
            command.CommandText = aDU();
            command.Parameters.AddWithValue("@strategyRunId", currentRunId);
            using var reader = command.ExecuteReader();
            if (!reader.Read())
            {
                // A run with no row ends the chain, so older links past it are never read.
                break;
            }

            var chainRunId = reader.GetString(reader.GetOrdinal(aDe()));
            if (!string.IsNullOrWhiteSpace(chainRunId))
            {
                chainRunIds.Add(chainRunId);
            }

            var checkpointAt = ParseStoredUtcDate(ReadString(reader, aDu()));
            // Missing or unparsable dates are skipped. The smallest date seen on the walk is kept,
            // whatever order the links are read in.
            if (checkpointAt.HasValue &&
                (!oldestRecoveryCheckpointAt.HasValue || checkpointAt.Value < oldestRecoveryCheckpointAt.Value))
            {
                oldestRecoveryCheckpointAt = checkpointAt.Value;
            }

            currentRunId = ReadString(reader, aDt());
        }

        return (oldestRecoveryCheckpointAt, chainRunIds);
    }

    /// <summary>
    /// Records server-side restart adoption as an auditable checkpoint and, when a previous run id
    /// is known, its link in the continuation chain.
    /// </summary>
    /// <param name="strategyRunId">New server-owned run id.</param>
    /// <param name="previousStrategyRunId">Immediate prior run id adopted by this checkpoint.</param>
    /// <param name="recoveredPositionCount">Broker position count observed at startup.</param>
    /// <param name="recoveredOrderCount">Broker working-order count observed at startup.</param>
    public void RecordRecoveryEvent(
        string strategyRunId,
        string? previousStrategyRunId,
        int recoveredPositionCount,
        int recoveredOrderCount)
    {
        // Gate serialises writers, so the checkpoint row and its chain row are written together
        // without another record in between.
        lock (Gate)
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = aDV();
            command.Parameters.AddWithValue("@strategyRunId", strategyRunId);
            command.Parameters.AddWithValue(aDv(), ValueOrDbNull(previousStrategyRunId));
            command.Parameters.AddWithValue(aDW(), recoveredPositionCount);
            command.Parameters.AddWithValue(aDw(), recoveredOrderCount);
            command.Parameters.AddWithValue(acC(), ToDbUtc(DateTime.UtcNow));
            command.ExecuteNonQuery();

            // A checkpoint with no prior run adds no chain link. A blank id counts as none.
            if (string.IsNullOrWhiteSpace(previousStrategyRunId))
            {
                return;
            }

            using var chainCommand = connection.CreateCommand();
            chainCommand.CommandText = aDX();
            // One timestamp is taken so both chain parameters hold the same instant.
            var recordedAtUtc = DateTime.UtcNow;
            chainCommand.Parameters.AddWithValue(aDx(), previousStrategyRunId);
            chainCommand.Parameters.AddWithValue(acd(), ToDbUtc(recordedAtUtc));
            chainCommand.Parameters.AddWithValue(acC(), ToDbUtc(recordedAtUtc));
            chainCommand.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Returns broker position ids already attributed to a strategy run.
    /// </summary>
    /// <param name="strategyRunId">Current strategy run id.</param>
    /// <returns>Known broker position ids for that run.</returns>
    public HashSet<long> GetBrokerPositionIdsForRun(string strategyRunId)
    {
        var ids = new HashSet<long>();
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
                              SELECT BrokerPositionId
                              FROM PortalOrderAudit
                              WHERE StrategyRunId = @strategyRunId
                                AND BrokerPositionId IS NOT NULL;
                              """;
        command.Parameters.AddWithValue("@strategyRunId", strategyRunId);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // The IS NOT NULL filter means GetInt64 never reads a NULL column.
            ids.Add(reader.GetInt64(0));
        }

        return ids;
    }

    /// <summary>
    /// Returns broker position ids across a recovery chain, walking recovery checkpoints backwards.
    /// </summary>
    /// <param name="strategyRunId">Current server run id.</param>
    /// <returns>Every broker position id attributed to the reconnected recovery chain.</returns>
    public HashSet<long> GetBrokerPositionIdsForRecoveryChain(string strategyRunId)
    {
        // The HashSet merges ids credited to more than one run in the chain.
        var positionIds = new HashSet<long>();
        if (string.IsNullOrWhiteSpace(strategyRunId))
        {
            return positionIds;
        }

        using var connection = OpenConnection();
        var currentRunId = strategyRunId;
        var visited = new HashSet<string>(StringComparer.Ordinal);

        // Same cycle guard as GetRecoveryChainContext, so every run in the chain is read once.
        while (!string.IsNullOrWhiteSpace(currentRunId) && visited.Add(currentRunId))
        {
            // The scoped block disposes the reader before the next command runs on the same
            // connection.
            using (var positionCommand = connection.CreateCommand())
            {
                positionCommand.CommandText = """
                                              SELECT BrokerPositionId
                                              FROM PortalOrderAudit
                                              WHERE StrategyRunId = @strategyRunId
                                                AND BrokerPositionId IS NOT NULL;
                                              """;
                positionCommand.Parameters.AddWithValue("@strategyRunId", currentRunId);
                using var positionReader = positionCommand.ExecuteReader();
                while (positionReader.Read())
                {
                    positionIds.Add(positionReader.GetInt64(0));
                }
            }

            using var previousCommand = connection.CreateCommand();
            previousCommand.CommandText = """
                                          SELECT PreviousStrategyRunId
                                          FROM PortalServerRecoveryCheckpoints
                                          WHERE StrategyRunId = @strategyRunId
                                          LIMIT 1;
                                          """;
            previousCommand.Parameters.AddWithValue("@strategyRunId", currentRunId);
            // ExecuteScalar gives null when no checkpoint row exists and DBNull when
            // PreviousStrategyRunId is NULL; "as string" turns both into an empty id, which ends
            // the walk.
            currentRunId = previousCommand.ExecuteScalar() as string ?? string.Empty;
        }

        return positionIds;
    }

    /// <summary>
    /// Returns broker working-order ids already attributed to a strategy run.
    /// </summary>
    /// <param name="strategyRunId">Current strategy run id.</param>
    /// <returns>Known broker order ids for that run.</returns>
    public HashSet<long> GetBrokerOrderIdsForRun(string strategyRunId)
    {
        var ids = new HashSet<long>();
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
                              SELECT BrokerOrderId
                              FROM PortalOrderAudit
                              WHERE StrategyRunId = @strategyRunId
                                AND BrokerOrderId IS NOT NULL;
                              """;
        command.Parameters.AddWithValue("@strategyRunId", strategyRunId);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // The IS NOT NULL filter means GetInt64 never reads a NULL column.
            ids.Add(reader.GetInt64(0));
        }

        return ids;
    }
}
