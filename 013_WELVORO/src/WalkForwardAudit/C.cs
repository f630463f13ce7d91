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
            DateTime dateTime = feedConfiguration.GetWebSocketFeedTimeUtc(clock.GetUtcNow().UtcDateTime);
            TimeSpan timeSpan = targetUtc - MassiveLiveBrokerClient.FeedTimeAsWallTime(dateTime);
            if (timeSpan <= TimeSpan.Zero)
            {
                return;
            }

            // The delay is rounded up so it never ends early: 2.3 ms waits 3 ms.
            TimeSpan val = TimeSpan.FromMilliseconds(Math.Ceiling(timeSpan.TotalMilliseconds));
            // A gap beyond MaximumDelayedFeedLag throws instead of waiting. The extra 1 ms allows for the rounding
            // up.
            if (val > MassiveLiveBrokerClient.MaximumDelayedFeedLag.Add(TimeSpan.FromMilliseconds(1L)))
            {
                throw new InvalidDataException(Localization.Messages.EOM());
            }

            await delayAsync(val, cancellationToken).ConfigureAwait(false);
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
            bool flag;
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

                int num = reader.GetInt32(0);
                int num2 = reader.GetInt32(1);
                // Empty only when both counted values are zero.
                flag = num == 0 && num2 == 0;
            }

            return flag;
        }
    }
}
