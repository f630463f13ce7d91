/*
 * Immutable record holding a list of account identifiers and the selected one.
 */
using System.Collections.Generic;

namespace WELVORO.InteractiveBrokers
{
	public sealed record InteractiveBrokersAccountStatus(
		IReadOnlyList<string>
		  Accounts,
		string
		  SelectedAccount);
}
