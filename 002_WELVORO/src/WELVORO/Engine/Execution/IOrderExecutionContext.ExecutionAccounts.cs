using WELVORO.Core.Models;

namespace WELVORO.Engine.Execution;

/// <summary>
/// Read-only view of execution-account state.
/// </summary>
public partial interface IOrderExecutionContext
{
    /// <summary>
    /// The id and currency come from the configuration of the symbol's execution account.
    /// </summary>
    string GetExecutionAccountId(Symbol symbol);
    string GetExecutionAccountCurrency(Symbol symbol);
}
