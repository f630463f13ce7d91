/*
 * Describes a fee lookup by deal id. Validate rejects null lists, non-positive or repeated ids,
 * and lists longer than the maximum.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WELVORO.Core.LiveBroker;

public sealed record LiveBrokerExecutionFeesRequest
{
    public const int MaximumDealIds = 500;

    public required IReadOnlyList<long> DealIds { get; init; }

    public void Validate()
    {
        // A count above the distinct count means repeats, e.g. [7, 7] gives 2 versus 1.
        if(DealIds is null || DealIds.Any(x => x <= 0) || DealIds.Count > MaximumDealIds || DealIds.Count != DealIds.Distinct().Count())
        {
            throw new InvalidDataException($"Unable to build a valid live execution-fee request. Expected 1-{MaximumDealIds} unique positive deal id(s).");
        }
    }
}
