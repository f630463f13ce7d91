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
            // Feed time comes from the current clock through the feed's own mapping.
            DateTime feedNow = feedConfiguration.GetWebSocketFeedTimeUtc(clock.GetUtcNow().UtcDateTime);
            TimeSpan remaining = targetUtc - MassiveLiveBrokerClient.FeedTimeAsWallTime(feedNow);
            if (remaining <= TimeSpan.Zero)
            {
                return;
            }

            // The delay is rounded up so it never ends early: 2.3 ms waits 3 ms.
            TimeSpan wait = TimeSpan.FromMilliseconds(Math.Ceiling(remaining.TotalMilliseconds));
            // A gap beyond MaximumDelayedFeedLag throws instead of waiting. The extra 1 ms allows for the rounding
            // up.
            if (wait > MassiveLiveBrokerClient.MaximumDelayedFeedLag.Add(TimeSpan.FromMilliseconds(1L)))
            {
                throw new InvalidDataException(Localization.Messages.EOM());
            }

            await delayAsync(wait, cancellationToken).ConfigureAwait(false);
            // Cancellation is checked again even if the delay finished without throwing.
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
            using SqliteConnection sqliteConnection = OpenOrCreateConnection(databasePath);
            using (SqliteCommand sqliteCommand = sqliteConnection.CreateCommand())
            {
                // Both setup statements run on the same connection before the count query.
                sqliteCommand.CommandText = Localization.Messages.BhQ();
                sqliteCommand.ExecuteNonQuery();
            }

            using (SqliteCommand sqliteCommand2 = sqliteConnection.CreateCommand())
            {
                sqliteCommand2.CommandText = Localization.Messages.Bhq();
                sqliteCommand2.ExecuteNonQuery();
            }

            using (SqliteCommand sqliteCommand3 = sqliteConnection.CreateCommand())
            {
                sqliteCommand3.CommandText = Localization.Messages.BcL();
                using SqliteDataReader reader = sqliteCommand3.ExecuteReader();
                // A missing result row throws, and the message names the database path.
                if (!reader.Read())
                {
                    throw new InvalidDataException(Localization.Messages.BhL() + databasePath + Localization.Messages.BhR());
                }

                int firstCount = reader.GetInt32(0);
                int secondCount = reader.GetInt32(1);
                // Empty only when both counted values are zero.
                isEmpty = firstCount == 0 && secondCount == 0;
            }

            return isEmpty;
        }
    }
}
