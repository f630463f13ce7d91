/*
 * Holds a trade's state before and after a corporate action as an immutable record compared by
 * value, with no kind field, unlike the order mutation. ToString prints both trades between
 * braces, and Deconstruct unpacks them in the same order.
 */
namespace WELVORO.Core.Events;

using System.Runtime.CompilerServices;
using System.Text;
using WELVORO.Core.Models;

public sealed record CorporateActionTradeMutation
{
    public Trade Before { get; init; }

    public Trade After { get; init; }

    public CorporateActionTradeMutation(Trade Before, Trade After)
    {
        this.Before = Before;
        this.After = After;
    }

    public override string ToString()
    {
        StringBuilder builder = new();
        builder.Append("CorporateActionTradeMutation { ");
        // PrintMembers always returns true, so a space is always written before the closing brace.
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');

        return builder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        RuntimeHelpers.EnsureSufficientExecutionStack();

        builder.Append("Before = ");
        builder.Append((object?)Before);
        builder.Append(", After = ");
        builder.Append((object?)After);
        return true;
    }

    public void Deconstruct(out Trade Before, out Trade After)
    {
        Before = this.Before;
        After = this.After;
    }
}
