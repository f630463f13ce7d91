/*
 * Immutable record of three flags: authenticated, connected and competing.
 */
namespace WELVORO.InteractiveBrokers
{
	public sealed record InteractiveBrokersAuthenticationStatus(
		bool
		  Authenticated,
		bool
		  Connected,
		bool
		  Competing);
}
