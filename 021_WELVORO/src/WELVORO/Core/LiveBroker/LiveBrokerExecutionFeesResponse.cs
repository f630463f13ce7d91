/*
 * Accepts a fee response only if every fee is valid, was requested and appears once. Requested
 * deals with no fee are allowed.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WELVORO.Core.LiveBroker;

public sealed record LiveBrokerExecutionFeesResponse
{
    public required IReadOnlyList<LiveBrokerExecutionFee> Fees { get; init; }

    public IReadOnlyList<LiveBrokerExecutionFee> ValidateFor(IReadOnlyList<long> requestedIds)
    {
        // A count above the number of requested ids must include extras or repeats, so it fails
        // before the loop.
        if(Fees is null || Fees.Count > requestedIds.Count)
        {
            throw new InvalidDataException("The live fee broker returned an invalid fee count.");
        }

        var requested = requestedIds.ToHashSet();
        var seen = new HashSet<long>();
        foreach(var fee in Fees)
        {
            // seen.Add returns false for a second fee with the same deal id.
            if(fee is null || !requested.Contains(fee.EnsureValid().DealId) || !seen.Add(fee.DealId))
            {
                throw new InvalidDataException("The live fee broker returned mismatched or duplicate fee identifiers.");
            }
        }

        return Fees;
    }
}
