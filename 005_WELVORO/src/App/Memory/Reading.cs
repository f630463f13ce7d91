/*
 * Groups two integers, a signed byte delta and a validity flag.
 */
namespace App.Memory;

internal struct Reading
{
    public int FirstValue;
    public sbyte Delta;
    public int SecondValue;
    /// <summary>
    /// A default-initialized Reading has this false.
    /// </summary>
    public bool IsValid;
}
