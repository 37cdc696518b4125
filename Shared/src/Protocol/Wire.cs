/*
 * Encodes and decodes the protocol's binary messages in big-endian order. WireWriter collects
 * bytes in a growing list until ToArray is called. WireReader walks a fixed array with a cursor
 * and throws ProtocolException as soon as a read would run past the end. No type markers are
 * written, so a reader must call the same methods in the same order as the writer. Strings pass
 * through ModifiedUtf8 behind an unsigned two-byte byte count, and both sides enforce
 * Codec.MaxStringChars.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace AdventureMMO.Protocol;

/// <summary>
/// Appends values in big-endian order, exactly like java.io.DataOutputStream.
/// </summary>
public sealed class WireWriter
{
    private readonly List<byte> _bytes = new();

    /// <summary>
    /// Only the low 8 bits are kept, so 300 (0x12C) is written as 0x2C.
    /// </summary>
    public void Byte(int value) => _bytes.Add((byte)value);

    public void Bool(bool value) => _bytes.Add(value ? (byte)1 : (byte)0);

    public void Short(int value)
    {
        // The high byte goes first, so 0x1234 becomes 12 34; bits above 16 are dropped.
        _bytes.Add((byte)(value >> 8));
        _bytes.Add((byte)value);
    }

    public void Int(int value)
    {
        // The shift starts at 24 so the most significant byte is emitted first: 0x01020304 becomes
        // 01 02 03 04.
        for (int shift = 24; shift >= 0; shift -= 8)
        {
            _bytes.Add((byte)(value >> shift));
        }
    }

    public void Long(long value)
    {
        for (int shift = 56; shift >= 0; shift -= 8)
        {
            _bytes.Add((byte)(value >> shift));
        }
    }

    /// <summary>A string with a two-byte length prefix of its encoded bytes;
    /// at most 256 characters.</summary>
    public void String(string value)
    {
        // Characters are counted before encoding, but the byte limit is checked afterwards because
        // one char can take up to three bytes.
        if (value.Length > Codec.MaxStringChars)
        {
            throw new ProtocolException($"String too long: {value.Length} chars");
        }
        var encoded = ModifiedUtf8.Encode(value);
        // The length prefix is an unsigned 16-bit count, so 65535 bytes is the most it can
        // express.
        if (encoded.Length > 65535)
        {
            throw new ProtocolException("String too long for writeUTF");
        }
        Short(encoded.Length);
        _bytes.AddRange(encoded);
    }

    public void Bytes(byte[] value) => _bytes.AddRange(value);

    public byte[] ToArray() => _bytes.ToArray();
}

/// <summary>
/// Reads values in big-endian order, exactly like java.io.DataInputStream.
/// </summary>
public sealed class WireReader
{
    private readonly byte[] _data;
    /// <summary>
    /// Index of the next unread byte; each read calls Need before advancing it.
    /// </summary>
    private int _position;

    public WireReader(byte[] data)
    {
        _data = data;
    }

    public int Remaining => _data.Length - _position;

    private void Need(int count)
    {
        if (Remaining < count)
        {
            throw new ProtocolException("Message ends too soon");
        }
    }

    public int UnsignedByte()
    {
        Need(1);
        return _data[_position++];
    }

    /// <summary>
    /// The cast reinterprets the byte as signed, so 0xFF reads as -1.
    /// </summary>
    public int SignedByte() => (sbyte)UnsignedByte();

    public bool Bool() => UnsignedByte() != 0;

    public byte[] Bytes(int count)
    {
        Need(count);
        var bytes = _data.AsSpan(_position, count).ToArray();
        _position += count;
        return bytes;
    }

    public short Short()
    {
        Need(2);
        // The bytes are combined as an int and then narrowed, so FF FE gives -2.
        short value = (short)((_data[_position] << 8) | _data[_position + 1]);
        _position += 2;
        return value;
    }

    /// <summary>
    /// Reuses Short and reinterprets its bits, so FF FE gives 65534.
    /// </summary>
    public int UnsignedShort() => (ushort)Short();

    public int Int()
    {
        Need(4);
        int value = (_data[_position] << 24) | (_data[_position + 1] << 16) | (_data[_position + 2] << 8) | _data[_position + 3];
        _position += 4;
        return value;
    }

    /// <summary>
    /// The first Int is the high half. The second is cast to uint so that sign extension cannot set
    /// the high bits. For 00 00 00 01 FF FF FF FF this gives 0x1FFFFFFFF.
    /// </summary>
    public long Long() => ((long)Int() << 32) | (uint)Int();

    public string String()
    {
        int length = UnsignedShort();
        Need(length);
        string value = ModifiedUtf8.Decode(_data, _position, length);
        _position += length;
        // The limit is checked after decoding because the byte count does not fix the number of
        // characters.
        if (value.Length > Codec.MaxStringChars)
        {
            throw new ProtocolException($"String too long: {value.Length} chars");
        }
        return value;
    }
}

/// <summary>
/// Java's writeUTF/readUTF encoding. Not UTF-8: U+0000 becomes two bytes
/// (C0 80) and characters above U+FFFF become surrogate pairs, each
/// encoded separately. The length prefix counts these encoded bytes.
/// </summary>
public static class ModifiedUtf8
{
    public static byte[] Encode(string value)
    {
        var bytes = new List<byte>(value.Length);
        foreach (char ch in value)
        {
            // U+0000 is excluded here and falls to the two-byte branch, which produces C0 80.
            if (ch >= '\x0001' && ch <= '\x007F')
            {
                bytes.Add((byte)ch);
            }
            else if (ch <= '\x07FF')
            {
                bytes.Add((byte)(0xC0 | (ch >> 6)));
                bytes.Add((byte)(0x80 | (ch & 0x3F)));
            }
            else
            {
                // Each UTF-16 unit, including each half of a surrogate pair, gets its own three
                // bytes; U+20AC becomes E2 82 AC.
                bytes.Add((byte)(0xE0 | (ch >> 12)));
                bytes.Add((byte)(0x80 | ((ch >> 6) & 0x3F)));
                bytes.Add((byte)(0x80 | (ch & 0x3F)));
            }
        }
        return bytes.ToArray();
    }

    public static string Decode(byte[] data, int offset, int length)
    {
        var builder = new StringBuilder(length);
        int position = offset;
        int end = offset + length;
        while (position < end)
        {
            int first = data[position];
            if (first < 0x80)
            {
                builder.Append((char)first);
                position += 1;
            }
            else if ((first & 0xE0) == 0xC0)
            {
                // Only the continuation byte's position is checked against the end, and just its
                // low six bits are used.
                if (position + 1 >= end)
                {
                    throw new ProtocolException("Bad modified UTF-8");
                }
                builder.Append((char)(((first & 0x1F) << 6) | (data[position + 1] & 0x3F)));
                position += 2;
            }
            else if ((first & 0xF0) == 0xE0)
            {
                if (position + 2 >= end)
                {
                    throw new ProtocolException("Bad modified UTF-8");
                }
                builder.Append((char)(((first & 0x0F) << 12) | ((data[position + 1] & 0x3F) << 6) | (data[position + 2] & 0x3F)));
                position += 3;
            }
            else
            {
                // A lead byte from 0x80 to 0xBF, or one of 0xF0 and above, has no valid meaning
                // here.
                throw new ProtocolException("Bad modified UTF-8");
            }
        }
        return builder.ToString();
    }
}

/// <summary>Malformed or truncated wire data.</summary>
public sealed class ProtocolException : Exception
{
    public ProtocolException(string message) : base(message) { }
}
