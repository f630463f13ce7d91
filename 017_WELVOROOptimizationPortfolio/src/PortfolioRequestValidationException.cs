/*
 * Signals an invalid portfolio optimization request, carrying only a message.
 */
namespace WELVORO.Optimization.Portfolio;

public sealed class PortfolioRequestValidationException : ArgumentException
{
    public PortfolioRequestValidationException(string message) : base(message)
    {
    }
}
