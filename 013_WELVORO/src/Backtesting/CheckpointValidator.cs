/*
 * Checks a live release checkpoint and throws InvalidDataException at the first broken rule, so
 * callers either continue with a consistent checkpoint or get an exception. It checks the version
 * and identifier, then that session roles are present and unique, that portfolios name distinct
 * session roles, that each session has a portfolio, and finally that no inactive member is marked
 * as a removed child.
 */
using WELVORO.Api.Models;
using System.IO;

namespace Backtesting
{
    internal sealed class CheckpointValidator
    {
        internal const int MaxCheckpointBytes = 1048576;
        private readonly string orchestrationPath;

        internal static void Validate(LiveReleaseCheckpoint checkpoint)
        {
            // Only version 1 is accepted; any other number, higher or lower, is rejected.
            if (checkpoint.Version != 1)
            {
                throw new InvalidDataException(Localization.Messages.InvalidLiveReleaseCheckpoint());
            }

            if (string.IsNullOrWhiteSpace(checkpoint.CheckpointId))
            {
                throw new InvalidDataException(Localization.Messages.InvalidLiveReleaseCheckpoint());
            }

            if (checkpoint.Sessions.Any((LiveReleaseSessionCheckpoint session) => string.IsNullOrWhiteSpace(session.Role)))
            {
                throw new InvalidDataException(Localization.Messages.InvalidLiveReleaseCheckpoint());
            }

            // Session roles are unique case-sensitively, so "Main" and "main" both pass here, yet
            // one portfolio "MAIN" covers both in the case-insensitive match below.
            if (checkpoint.Sessions.Select((LiveReleaseSessionCheckpoint session) => session.Role).Distinct(StringComparer.Ordinal).Count() != checkpoint.Sessions.Count)
            {
                throw new InvalidDataException(Localization.Messages.InvalidLiveReleaseCheckpoint());
            }

            if (checkpoint.Portfolios.Any((LiveReleasePortfolioCheckpoint portfolio) => string.IsNullOrWhiteSpace(portfolio.SessionRole)))
            {
                throw new InvalidDataException(Localization.Messages.InvalidLiveReleasePortfolios());
            }

            if (checkpoint.Portfolios.Select((LiveReleasePortfolioCheckpoint portfolio) => portfolio.SessionRole).Distinct(StringComparer.OrdinalIgnoreCase).Count() != checkpoint.Portfolios.Count)
            {
                throw new InvalidDataException(Localization.Messages.InvalidLiveReleasePortfolios());
            }

            if (checkpoint.Sessions.Any((LiveReleaseSessionCheckpoint session) => !checkpoint.Portfolios.Any((LiveReleasePortfolioCheckpoint portfolio) => string.Equals(portfolio.SessionRole, session.Role, StringComparison.OrdinalIgnoreCase))))
            {
                throw new InvalidDataException(Localization.Messages.InvalidLiveReleasePortfolios());
            }

            if (checkpoint.Portfolios.SelectMany((LiveReleasePortfolioCheckpoint portfolio) => portfolio.InactiveMembers).Any((LiveReleaseInactiveMemberCheckpoint member) => member.ChildRemoved))
            {
                throw new InvalidDataException(Localization.Messages.LiveReleaseInactiveChildCheckpointRemoved());
            }
        }
    }
}
