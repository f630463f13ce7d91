namespace WELVORO.Api.Models;

/// <summary>The side a manual-forward signal points to; a signal's Direction holds the member's name.</summary>
public enum ManualForwardDirection
{
    None,
}
