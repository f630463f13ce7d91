/*
 * Enumerates the states of an owned exit close, from not needed through filled.
 */
namespace WELVORO.InteractiveBrokers;

internal enum OwnedExitClose
{
    NotNeeded,
    Working,
    EndedWithoutFill,
    Filled,
}
