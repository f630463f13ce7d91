/*
 * Records an order's state before and after a corporate action together with the kind of change,
 * as an immutable record compared by value. ToString and Deconstruct expose the three members in
 * declaration order, so callers can log the mutation or unpack it as a tuple.
 */
namespace WELVORO.Core.Events;

using System.Runtime.CompilerServices;
using System.Text;
using WELVORO.Core.Models;

public sealed record CorporateActionOrderMutation
{
    public Order Before { get; init; }

    public Order After { get; init; }

    public CorporateActionMutationKind Kind { get; init; }

    public CorporateActionOrderMutation(Order Before, Order After, CorporateActionMutationKind Kind)
    {
        this.Before = Before;
        this.After = After;
        this.Kind = Kind;
    }

    public override string ToString()
    {
        StringBuilder builder = new();
        builder.Append("CorporateActionOrderMutation { ");
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');

        return builder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        // Throws InsufficientExecutionStackException when the stack is nearly exhausted, guarding
        // against deeply nested formatting of the orders.
        RuntimeHelpers.EnsureSufficientExecutionStack();

        builder.Append("Before = ");
        builder.Append((object?)Before);
        builder.Append(", After = ");
        builder.Append((object?)After);
        builder.Append(", Kind = ");
        builder.Append(Kind.ToString());
        return true;
    }

    public void Deconstruct(out Order Before, out Order After, out CorporateActionMutationKind Kind)
    {
        Before = this.Before;
        After = this.After;
        Kind = this.Kind;
    }
}
