/*
 * Provides a growable byte buffer and a matching span reader for building and parsing binary
 * recording data. Both handle single bytes, raw byte runs, unsigned varints with seven bits per
 * byte, and signed varints that are zig-zag mapped through MarketDepthRecordingFormat. Data read
 * back with ByteReader must use the same sequence of calls that ByteWriter used to write it.
 */
using WELVORO.Data.MarketDepth;

namespace App.Collections;

/// <summary>
/// Appends bytes to an array that grows on demand; Length counts written bytes and Span exposes
/// only those, so the unused tail of the array is not visible.
/// </summary>
internal sealed class ByteWriter
{
    private byte[] _data;
    private int _length;

    public ByteWriter(int capacity)
    {
        _data = new byte[capacity];
    }

    public int Length
    {
        get => _length;
        private set => _length = value;
    }
    /// <summary>
    /// The span views the internal array, so an earlier span can show changed bytes after Reset
    /// followed by new writes.
    /// </summary>
    public ReadOnlySpan<byte> Span => _data.AsSpan(0, Length);

    /// <summary>
    /// Keeps the allocated array, so the buffer can be refilled without reallocating.
    /// </summary>
    public void Reset()
    {
        Length = 0;
    }

    public void WriteByte(byte value)
    {
        Ensure(1);
        _data[Length++] = value;
    }

    public void WriteVarUInt(ulong value)
    {
        // Ten bytes is the most a 64-bit value needs at seven bits per byte, so one check covers
        // the whole loop.
        Ensure(10);
        // Low seven bits go first, with the high bit set while more bytes follow; 300 becomes 0xAC
        // then 0x02.
        while (value >= 0x80)
        {
            _data[Length++] = (byte)(value | 0x80);
            value >>= 7;
        }
        _data[Length++] = (byte)value;
    }

    public void WriteVarInt(long value)
    {
        WriteVarUInt(MarketDepthRecordingFormat.ZigZagEncode(value));
    }

    public void WriteBytes(ReadOnlySpan<byte> value)
    {
        Ensure(value.Length);
        value.CopyTo(_data.AsSpan(Length));
        Length += value.Length;
    }

    /// <summary>
    /// Grows to double the size, or to exactly what is needed if that is larger, so a writer
    /// created with capacity 0 still grows.
    /// </summary>
    private void Ensure(int count)
    {
        if (Length + count <= _data.Length)
            return;
        Array.Resize(
            ref _data,
            Math.Max(_data.Length * 2, Length + count));
    }
}

/// <summary>
/// Reads values in the order ByteWriter wrote them, throwing InvalidDataException instead of
/// returning a partial value when the span runs out.
/// </summary>
internal ref struct ByteReader
{
    private readonly ReadOnlySpan<byte> _data;
    private int _offset;

    public ByteReader(ReadOnlySpan<byte> data)
    {
        _data = data;
        _offset = 0;
    }

    public bool End => _offset >= _data.Length;

    public byte ReadByte()
    {
        if (_offset >= _data.Length)
            throw new InvalidDataException("unexpected end of recording block");
        return _data[_offset++];
    }

    public ulong ReadVarUInt()
    {
        ulong value = 0;
        var shift = 0;
        while (true)
        {
            if (_offset >= _data.Length)
                throw new InvalidDataException("unexpected end in varint");
            var b = _data[_offset++];
            // Each byte adds its seven payload bits at the next higher position, which reverses
            // WriteVarUInt.
            value |= (ulong)(b & 0x7F) << shift;
            if ((b & 0x80) == 0)
                return value;
            shift += 7;
            if (shift > 63)
                throw new InvalidDataException("varint is too long");
        }
    }

    public long ReadVarInt() => MarketDepthRecordingFormat.ZigZagDecode(ReadVarUInt());

    /// <summary>
    /// Returns a slice of the source span rather than a copy.
    /// </summary>
    public ReadOnlySpan<byte> ReadBytes(int count)
    {
        if (count < 0 || _offset + count > _data.Length)
            throw new InvalidDataException("unexpected end of recording block");
        var value = _data.Slice(_offset, count);
        _offset += count;
        return value;
    }
}
