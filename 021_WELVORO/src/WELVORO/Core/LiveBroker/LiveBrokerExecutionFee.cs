/*
 * Holds one deal's fee adjustment. EnsureValid rejects non-positive deal ids and currencies that
 * are not three uppercase ASCII letters.
 */
using System.IO;
using System.Linq;

namespace WELVORO.Core.LiveBroker;

public sealed record LiveBrokerExecutionFee(long DealId, decimal Adjustment, string Currency)
{
    public LiveBrokerExecutionFee EnsureValid()
    {
        if(DealId <= 0 || Currency is not { Length: 3 } || !Currency.All(char.IsAsciiLetterUpper))
        {
            throw new InvalidDataException("The live fee broker returned an invalid fee.");
        }

        // Returning this lets callers validate and read a fee in one expression.
        return this;
    }
}
