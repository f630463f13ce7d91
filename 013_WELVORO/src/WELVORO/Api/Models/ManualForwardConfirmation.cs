namespace WELVORO.Api.Models;

/// <summary>How a manual-forward signal was confirmed; a signal's Confirmation holds the member's name (Na: not applicable).</summary>
public enum ManualForwardConfirmation
{
    Na,
}
