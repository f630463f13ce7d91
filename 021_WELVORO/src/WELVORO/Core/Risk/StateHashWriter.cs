using System.IO;

namespace WELVORO.Core.Risk;

/// <summary>The writer through which the inputs of a state hash are written.</summary>
internal readonly struct StateHashWriter(BinaryWriter writer)
{
    public BinaryWriter Writer { get; } = writer;
}
