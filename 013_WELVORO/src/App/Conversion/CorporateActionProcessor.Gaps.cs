using WELVORO.Api.Models;

namespace App.Conversion;

/// <summary>The dividend key, currency check and action order that the ledger walk reads.</summary>
internal static partial class CorporateActionProcessor
{
    /// <summary>
    /// An entitlement and its payment share the instrument, the action and the position they
    /// concern, so those three name the dividend.
    /// </summary>
    private static string GetDividendKey(CorporateActionLedgerEntryDto entry)
        => string.Join('\u001f', entry.InstrumentId, entry.ActionId, entry.PositionIdentity);

    /// <summary>An ISO 4217 form: three upper-case ASCII letters.</summary>
    private static bool IsValidCurrencyCode(string? code)
        => code is { Length: 3 } && code.All(char.IsAsciiLetterUpper);

    /// <summary>
    /// At one time a split applies first, then an entitlement, then its payment, so a payment
    /// never precedes what it settles.
    /// </summary>
    private static int GetActionTypeRank(string? actionType) => actionType switch
    {
        SplitActionType => 0,
        DividendEntitlementActionType => 1,
        DividendPaymentActionType => 2,
        _ => 3,
    };
}
