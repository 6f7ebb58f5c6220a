/*
 * Packs an event into a byte array: a kind byte, then ints and floats as four bytes each in the
 * machine's byte order, bools as one byte, and strings as a four-byte UTF-8 length followed by the
 * bytes. A writer's buffer is sized once by Write, so the caller's size must cover every field,
 * and a reader must call the getters in the order the fields were written.
 */
using System;
using System.Text;

namespace SodApi;

/// <summary>A kind byte followed by packed fields, written and read in the same order.</summary>
internal sealed class EventWire
{
    private readonly byte[] _b;
    private int _p;

    private EventWire(byte[] b) { _b = b; }

    internal static EventWire Write(byte kind, int size)
    {
        var w = new EventWire(new byte[1 + size]);
        w._b[0] = kind;
        w._p = 1;
        return w;
    }

    internal static EventWire Read(byte[] data) => new EventWire(data) { _p = 1 };

    internal byte[] Bytes => _b;

    internal byte Kind => _b.Length == 0 ? (byte)0 : _b[0];

    internal EventWire I(int v)
    {
        BitConverter.TryWriteBytes(new Span<byte>(_b, _p, 4), v);
        _p += 4;
        return this;
    }

    internal EventWire F(float v)
    {
        BitConverter.TryWriteBytes(new Span<byte>(_b, _p, 4), v);
        _p += 4;
        return this;
    }

    internal EventWire B(bool v)
    {
        _b[_p++] = (byte)(v ? 1 : 0);
        return this;
    }

    internal static int StringSize(string s) => 4 + Encoding.UTF8.GetByteCount(s ?? "");

    internal EventWire S(string s)
    {
        s ??= "";
        // Encodes the text past the length slot first, then fills the slot, since the length is
        // only known after encoding.
        int length = Encoding.UTF8.GetBytes(s, 0, s.Length, _b, _p + 4);
        I(length);
        _p += length;
        return this;
    }

    internal int I()
    {
        // Readers give 0, false or an empty string once the bytes run out, rather than throwing.
        if (_p + 4 > _b.Length) return 0;
        int v = BitConverter.ToInt32(_b, _p);
        _p += 4;
        return v;
    }

    internal float F()
    {
        if (_p + 4 > _b.Length) return 0f;
        float v = BitConverter.ToSingle(_b, _p);
        _p += 4;
        return v;
    }

    internal bool B() => _p < _b.Length && _b[_p++] != 0;

    internal string S()
    {
        int length = I();
        if (length <= 0 || _p + length > _b.Length) return "";
        string s = Encoding.UTF8.GetString(_b, _p, length);
        _p += length;
        return s;
    }
}
