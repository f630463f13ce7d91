/*
 * Holds two separate helpers. One paces a WebSocket feed loop by waiting until feed time,
 * converted to wall time, reaches a target. The other opens a SQLite database, runs two setup
 * commands and reports whether the two counts it reads are both zero.
 */
using WELVORO.Api.Services;
using WELVORO.Core.Configuration;
using WELVORO.Core.Models;
using Microsoft.Data.Sqlite;
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Bar = WELVORO.Core.Models.Bar;

namespace WalkForwardAudit
{
    internal sealed partial class WebSocketFeedLoop : IDisposable
    {
        private async Task WaitForFeedTimeAsync(DateTime targetUtc, CancellationToken cancellationToken)
        {
            DateTime feedNow = feedConfiguration.GetWebSocketFeedTimeUtc(clock.GetUtcNow().UtcDateTime);
            TimeSpan remaining = targetUtc - MassiveLiveBrokerClient.FeedTimeAsWallTime(feedNow);
            // A target that has already been reached returns without any delay.
            if (remaining <= TimeSpan.Zero)
            {
                return;
            }

            // The wait is rounded up to whole milliseconds, so 2.3 ms left waits 3 ms and the
            // delay never ends short of the target.
            TimeSpan wait = TimeSpan.FromMilliseconds(Math.Ceiling(remaining.TotalMilliseconds));
            // A gap beyond MaximumDelayedFeedLag throws instead of waiting. The extra 1 ms allows for the rounding
            // up.
            if (wait > MassiveLiveBrokerClient.MaximumDelayedFeedLag.Add(TimeSpan.FromMilliseconds(1L)))
            {
                throw new InvalidDataException(Localization.Messages.EOM());
            }

            await delayAsync(wait, cancellationToken).ConfigureAwait(false);
            // Cancellation surfaces as an exception even if the delay returned normally.
            cancellationToken.ThrowIfCancellationRequested();
        }
    }

    internal static partial class SqliteSchemaChecker
    {
        private static readonly JsonSerializerOptions serializerOptions;

        private static readonly JsonSerializerOptions alternateSerializerOptions;

        public static bool IsSchemaEmpty(string databasePath)
        {
            bool isEmpty;
            using SqliteConnection connection = OpenOrCreateConnection(databasePath);
            // Both setup commands run before the count query on the same connection, which the
            // using declaration disposes when the method returns or throws.
            using (SqliteCommand firstSetup = connection.CreateCommand())
            {
                firstSetup.CommandText = Localization.Messages.BhQ();
                firstSetup.ExecuteNonQuery();
            }

            using (SqliteCommand secondSetup = connection.CreateCommand())
            {
                secondSetup.CommandText = Localization.Messages.Bhq();
                secondSetup.ExecuteNonQuery();
            }

            using (SqliteCommand countCommand = connection.CreateCommand())
            {
                countCommand.CommandText = Localization.Messages.BcL();
                using SqliteDataReader reader = countCommand.ExecuteReader();
                // A query that returns no row is treated as invalid data, with the database path
                // in the message.
                if (!reader.Read())
                {
                    throw new InvalidDataException(Localization.Messages.BhL() + databasePath + Localization.Messages.BhR());
                }

                int firstCount = reader.GetInt32(0);
                int secondCount = reader.GetInt32(1);
                // For example, counts of 0 and 3 give false; only 0 and 0 give true.
                isEmpty = firstCount == 0 && secondCount == 0;
            }

            return isEmpty;
        }
    }
}
